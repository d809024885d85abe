using System.Collections.Generic;
using System.Reflection;
using System.Xml;

namespace elneVik
{
    /// <summary>
    /// Model names and pictures by hardware string, read from DevDescriptions.xml, which is
    /// embedded in the assembly.
    /// </summary>
    public class DevDescriptions
    {
        public class Description
        {
            /// <summary>
            /// The model's name, such as "iPhone 4".
            /// </summary>
            public string Family { get; set; }
            /// <summary>
            /// Picture URL by device colour ("black", "white").
            /// </summary>
            public Dictionary<string, string> Images { get; set; }
        }

        const string GenericImage = "http://ipswdownloader.example/images/generic.png";

        static DevDescriptions m_Instance;
        Dictionary<string, Description> m_Descriptions = new Dictionary<string, Description>();

        public static DevDescriptions Instance
        {
            get
            {
                if (m_Instance == null)
                    m_Instance = new DevDescriptions();
                return m_Instance;
            }
        }

        DevDescriptions()
        {
            XmlDocument doc = new XmlDocument();
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DevDescriptions.xml"))
            {
                doc.Load(stream);
            }
            foreach (XmlElement device in doc.DocumentElement.GetElementsByTagName("device"))
            {
                m_Descriptions[device.GetAttribute("hwstr")] = NewDescription(device.GetAttribute("family"), device.GetAttribute("black"), device.GetAttribute("white"));
            }
        }

        static Description NewDescription(string family, string black, string white)
        {
            Description desc = new Description();
            desc.Family = family;
            desc.Images = new Dictionary<string, string>();
            desc.Images["black"] = black;
            desc.Images["white"] = white;
            return desc;
        }

        /// <summary>
        /// An unknown hardware string gets a description that names it unknown, with a generic
        /// picture for both colours.
        /// </summary>
        public Description GetDescByHWStr(string hwstr)
        {
            Description desc;
            if (hwstr != null && m_Descriptions.TryGetValue(hwstr, out desc))
                return desc;
            return NewDescription("Unknown device", GenericImage, GenericImage);
        }
    }
}
