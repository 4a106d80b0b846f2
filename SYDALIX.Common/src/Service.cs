namespace SYDALIX.Common
{
    using SYDALIX.Framework.Common;
    using SYDALIX.Framework.Constant;
    using SYDALIX.Framework.JsonUti;
    using System;
    using System.Configuration;
    using System.IO;
    using System.Net;
    using System.Web.Script.Serialization;

    /// <summary>
    /// The program's contact with the update server. The server holds AllZDL2.lst at its base
    /// address and, for each effect type it lists, the type's .ZD2 at "type/type.ZD2".
    /// </summary>
    public class Service
    {
        /// <summary>
        /// Base address of the server: the appSettings key "serverAddress", else the address the
        /// program names. Settable, like TextConst's folders.
        /// </summary>
        public static string ServerAddress = ConfigurationManager.AppSettings["serverAddress"] ?? "https://updates.example/archive/ZDLM";

        /// <summary>
        /// True after ConnectServer when the server did not answer and no library is on disk.
        /// </summary>
        public bool NoInternet { get; private set; }

        public void CreateFolderSYDALIX()
        {
            foreach (string folder in new[]
            {
                TextConst.ResourcePath,
                TextConst.folderServer,
                TextConst.FolderPatchEffect,
                TextConst.folderPatchDump,
                TextConst.folderPatchBackup,
                TextConst.folderPatchPool,
                TextConst.folderTemp,
                TextConst.folderDatabackupTemp,
                TextConst.fldTmpPtcList,
                TextConst.fldTmpPtcPool
            })
            {
                Directory.CreateDirectory(folder);
            }
        }

        /// <summary>
        /// Fetches AllZDL2.lst and every listed type's .ZD2 into folderServer and writes in
        /// Download.lst which types are on disk. Returns whether the server answered.
        /// </summary>
        public bool ConnectServer()
        {
            string allZdl = Path.Combine(TextConst.folderServer, "AllZDL2.lst");
            bool answered = false;
            try
            {
                using (CustomWebClient client = new CustomWebClient())
                {
                    File.WriteAllBytes(allZdl, client.DownloadData(ServerAddress.TrimEnd('/') + "/AllZDL2.lst"));
                    answered = true;
                    DownloadStatus status = new DownloadStatus();
                    foreach (Model model in new JsonUti().JsonToObject(allZdl).Models)
                    {
                        foreach (Effect effect in model.Effects)
                        {
                            string folder = Path.Combine(TextConst.folderServer, effect.Type), file = effect.Type + ".ZD2";
                            try
                            {
                                byte[] data = client.DownloadData(ServerAddress.TrimEnd('/') + "/" + effect.Type + "/" + file);
                                Directory.CreateDirectory(folder);
                                File.WriteAllBytes(Path.Combine(folder, file), data);
                            }
                            catch (WebException exception)
                            {
                                FunctionCommons.LogError(exception, 1);
                            }
                            status[effect.Type] = File.Exists(Path.Combine(folder, file));
                        }
                    }
                    File.WriteAllText(Path.Combine(TextConst.folderServer, "Download.lst"), new JavaScriptSerializer().Serialize(status));
                }
            }
            catch (Exception exception)
            {
                FunctionCommons.LogError(exception, 1);
            }
            this.NoInternet = !answered && !File.Exists(allZdl);
            return answered;
        }

        [Obsolete]
        public bool CheckConnectToServer(string url)
        {
            return this.CheckConnectToServer(url, 1);
        }

        /// <summary>
        /// Sends up to n HEAD requests and answers whether one of them succeeded.
        /// </summary>
        [Obsolete]
        public bool CheckConnectToServer(string url, int n)
        {
            for (int i = 0; i < n; i++)
            {
                try
                {
                    using (CustomWebClient client = new CustomWebClient { HeadOnly = true })
                    {
                        client.DownloadData(url);
                        return true;
                    }
                }
                catch (WebException)
                {
                }
            }
            return false;
        }
    }
}
