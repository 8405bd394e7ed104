using System.IO;
using Fsp;
using Xunit;

namespace Welletec.Pilot.Tests
{
    public class DriveTests
    {
        [Fact]
        public void MountsAndCreatesAFileThroughTheDrive()
        {
            using (var drive = new MountedDrive())
            {
                Assert.True(drive.FileSystem.IsMounted);
                Assert.Matches("^[A-Z]$", drive.FileSystem.MountPoint);
                Assert.Equal(FileSystemBase.STATUS_SUCCESS, drive.Create(@"\Project\Docs\new.txt", out var handle));
                Assert.Equal(FileSystemBase.STATUS_SUCCESS, drive.Write(handle, "written"));
                drive.Drive.Close(null, handle);
                Assert.Equal("written", File.ReadAllText(drive.Disk(@"Project\Docs\new.txt")));
            }
        }
    }
}
