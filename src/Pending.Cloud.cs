// Временные объявления до issue 5 (Облако): их владелец заменяет этот файл.
using System;
using System.Windows.Forms;

namespace SolleTor
{
    internal sealed class CloudClient
    {
        public CloudClient(string url, string token) { throw new NotImplementedException("issue 5"); }
        public static string JoinPath(params string[] parts) { throw new NotImplementedException("issue 5"); }
        public static string FolderUrl(string url, string folder) { throw new NotImplementedException("issue 5"); }
        public (string, string, string) UploadAndShare(string folder, string name, byte[] data, Action<double> progress) { throw new NotImplementedException("issue 5"); }
        public void Upload(string path, byte[] data, Action<double> progress, string conflict) { throw new NotImplementedException("issue 5"); }
        public string ShareFolder(string folder) { throw new NotImplementedException("issue 5"); }
        public void Logout() { throw new NotImplementedException("issue 5"); }
    }

    internal sealed class CloudException : Exception
    {
        public bool Unauthorized;
    }

    internal sealed class CloudConnectForm : Form
    {
        public CloudConnectForm(Settings st, string message) { throw new NotImplementedException("issue 5"); }
    }
}
