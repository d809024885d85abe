namespace elneVik
{
    public static class DeviceRecognizer
    {
        /// <summary>
        /// The family that a model's name, such as "iPhone 4" or "iPod touch 4G", starts with.
        /// </summary>
        public static iDeviceInfo.DeviceFamily RecognizeDeviceFamily(string family)
        {
            if (family.StartsWith("iPhone"))
                return iDeviceInfo.DeviceFamily.iPhone;
            if (family.StartsWith("iPad"))
                return iDeviceInfo.DeviceFamily.iPad;
            if (family.StartsWith("iPod"))
                return iDeviceInfo.DeviceFamily.iPodTouch;
            return iDeviceInfo.DeviceFamily.Unknown;
        }
    }
}
