/*
 * Checks the lookup from hardware string to description and family, and the path join in
 * FileSystemClient. Known strings map to the iPhone, iPad and iPod touch families, with different
 * black and white images. An unlisted string still gives a description, whose family is Unknown
 * and whose two images are equal. ConcatFilePath is expected to put exactly one slash between
 * parts, and a leading slash when the first part is empty or null.
 */
using elneVik;
using libimobiledevice;
using Xunit;

namespace ipswDownloader.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void HardwareString_GivesModelAndFamily()
        {
            DevDescriptions.Description iPhone = DevDescriptions.Instance.GetDescByHWStr("iPhone3,1");
            Assert.Equal("iPhone 4", iPhone.Family);
            Assert.Equal(iDeviceInfo.DeviceFamily.iPhone, DeviceRecognizer.RecognizeDeviceFamily(iPhone.Family));
            Assert.NotEqual(iPhone.Images["black"], iPhone.Images["white"]);
            Assert.Equal(iDeviceInfo.DeviceFamily.iPad, DeviceRecognizer.RecognizeDeviceFamily(DevDescriptions.Instance.GetDescByHWStr("iPad2,1").Family));
            Assert.Equal(iDeviceInfo.DeviceFamily.iPodTouch, DeviceRecognizer.RecognizeDeviceFamily(DevDescriptions.Instance.GetDescByHWStr("iPod4,1").Family));

            // AppleTV2,1 must give a non-null description, since its Family and Images are read.
            DevDescriptions.Description unknown = DevDescriptions.Instance.GetDescByHWStr("AppleTV2,1");
            Assert.Equal(iDeviceInfo.DeviceFamily.Unknown, DeviceRecognizer.RecognizeDeviceFamily(unknown.Family));
            Assert.Equal(unknown.Images["black"], unknown.Images["white"]);
        }

        [Fact]
        public void ConcatFilePath_JoinsWithOneSlash()
        {
            Assert.Equal("/var/a", FileSystemClient.ConcatFilePath("/var", "a"));
            Assert.Equal("/var/a", FileSystemClient.ConcatFilePath("/var/", "a"));
            Assert.Equal("/var/a", FileSystemClient.ConcatFilePath("/var", "/a"));
            Assert.Equal("/a", FileSystemClient.ConcatFilePath("", "a"));
            Assert.Equal("/a", FileSystemClient.ConcatFilePath(null, "a"));
        }
    }
}
