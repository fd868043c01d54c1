// Stand-in for the aejw.Network library's NetworkDrive, which maps a Windows network share to a
// drive letter. This machine has no drive letters: a share is reachable at its own path, so
// MapDrive only checks that the share is there. Only the members C5XALConnection calls.
using System.IO;

namespace aejw.Network
{
    public class NetworkDrive
    {
        public bool Force;
        public bool Persistent;
        public string LocalDrive;
        public bool PromptForCredentials;
        public string ShareName;
        public bool SaveCredentials;

        public void MapDrive()
        {
            if (!Directory.Exists(ShareName))
            {
                throw new IOException("The network path was not found: " + ShareName);
            }
        }
    }
}
