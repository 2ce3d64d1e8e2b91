/*
 * Provides the Revit external application and the shared code that the small command classes call.
 * LoadCommand copies the named DLL from beside this assembly into a side folder under a
 * tick-stamped name, loads that copy, and runs the matching IExternalCommand, so the file beside
 * the assembly is not the one loaded. UpdateDll runs the self-update: CheckUpdate posts the
 * current version to a configured URL and may ask the user, then Update downloads a zip and
 * extracts matching entries next to this assembly. After that the cached copy path is cleared so
 * the next LoadCommand copies fresh files. Settings are keys in a JSON file beside the assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using System.Windows.Media.Imaging;
using System.Reflection;
using System.IO;
using System.IO.Compression;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZalveTo
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public partial class App : IExternalApplication
    {
        public static bool m_bLoad = false;
        /// <summary>
        /// Path of the DLL copy most recently made by LoadCommand; empty means the next help or
        /// about call must make a new copy. It is cleared when the copy folder is emptied without
        /// error and after every update attempt that reaches Update.
        /// </summary>
        public static string m_strExecutingAssemblyPath = "";

        /// <summary>
        /// Revit calls this when the add-in loads; Succeeded is returned once AddPanelItem returns.
        /// </summary>
        public Result OnStartup(UIControlledApplication application)
        {
            AddPanelItem(application);

            return Result.Succeeded;
        }

        /// <summary>
        /// Nothing is released here; leftover DLL copies are removed by the next LoadCommand
        /// instead.
        /// </summary>
        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }

        /// <summary>
        /// Runs the command class strClassName in namespace strNamespace from dllName.dll beside
        /// this assembly, through a private copy. parameters[0] must be the ExternalCommandData and
        /// parameters[2] the ElementSet. Returns the command's Result, or Result.Failed after an
        /// error dialog when loading or construction throws or no type matches. Example: dllName
        /// "BelroVio" at tick count 638000000000000000 gives the copy
        /// BelroVio638000000000000000.dll in the side folder.
        /// </summary>
        public static object LoadCommand(string dllName, string strNamespace, string strClassName, string strMethodName, params object[] parameters)
        {
            string strPath = Assembly.GetExecutingAssembly().Location;
            string strFileName = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(strPath),
                dllName + ".dll");

            // Side folder for the tick-stamped copies; it is created on first use and emptied of
            // files (not subfolders) on each later call.
            string strDirBak = Path.Combine(Path.GetDirectoryName(strPath), "NorsavanRevit");

            //try any delete old file
            if (Directory.Exists(strDirBak))
            {
                // If any Delete throws, the catch skips the reset below, so the previous copy path
                // survives; this is the only case in which a help or about call can reuse an
                // existing copy.
                try
                {
                    string[] oldFiles = Directory.GetFileSystemEntries(strDirBak);
                    foreach (string file in oldFiles)
                    {
                        if (File.Exists(file))
                            File.Delete(file);
                    }
                    m_strExecutingAssemblyPath = "";
                }
                catch (Exception e)
                {
                }
            }
            else
            {
                Directory.CreateDirectory(strDirBak);
            }
            // Every command except ExportHelp and ExportAbout gets a new copy; those two reuse the
            // last copy while its path is still set. The tick suffix gives each copy its own file
            // name.
            if (!(strClassName == "ExportHelp" || strClassName == "ExportAbout") || m_strExecutingAssemblyPath == "")
            {
                m_strExecutingAssemblyPath = System.IO.Path.Combine(strDirBak, dllName + System.DateTime.Now.Ticks.ToString() + ".dll");
                System.IO.File.Copy(strFileName, m_strExecutingAssemblyPath, true);
            }
            try
            {
                // LoadFile loads by exact path, so each new copy is loaded as a separate assembly
                // and its types are the ones matched below.
                Assembly assembly = Assembly.LoadFile(m_strExecutingAssemblyPath);

                // Types are matched on namespace and simple name; the first match is created by
                // full name and cast to IExternalCommand, and the command's own message is kept
                // only in a local.
                foreach (Type type in assembly.DefinedTypes)
                {
                    if (type.Namespace == strNamespace && type.Name == strClassName)
                    {
                        //create from dll the type instance
                        IExternalCommand command = assembly.CreateInstance(type.FullName) as IExternalCommand;
                        string msg = "";

                        //invoke the method to get the return value.
                        return command.Execute(parameters[0] as ExternalCommandData, ref msg, parameters[2] as ElementSet);
                    }
                }
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                // CreateInstance wraps an exception thrown by the type's constructor, so the inner
                // exception carries the useful message.
                ShowTaskDialog("NORSAVAN RevitExplore", e.InnerException.Message, "", 65535, TaskDialogCommonButtons.Ok);
            }
            catch (System.Reflection.ReflectionTypeLoadException e)
            {
                // DefinedTypes reports every type that failed to load in LoaderExceptions; their
                // messages are joined one per line into a single dialog.
                string str = "";
                foreach (Exception e1 in e.LoaderExceptions)
                {
                    str += e1.Message + System.Environment.NewLine;
                }
                ShowTaskDialog("NORSAVAN RevitExplore", str, "", 65535, TaskDialogCommonButtons.Ok);
            }
            catch (Exception e)
            {
                ShowTaskDialog("NORSAVAN RevitExplore", e.Message, "", 65535, TaskDialogCommonButtons.Ok);

            }

            // Reached after any caught exception or when no type matched the requested name.
            return Result.Failed;
        }

        /// <summary>
        /// Builds an image from the manifest resource "&lt;assembly
        /// name&gt;.Resources.&lt;name&gt;"; any failure, including a missing resource, returns
        /// null instead of throwing.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapSource GetEmbeddedImage(string name)
        {
            try
            {
                Assembly a = Assembly.GetExecutingAssembly();

                return System.Windows.Media.Imaging.BitmapFrame.Create(a.GetManifestResourceStream(
                   string.Format("{0}.Resources.{1}",
                    a.GetName().Name,  // the namespace of your currently executing assembly
                  name)));

            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Outcomes of the update path: eOK is positive, a user decline is zero, and each failure
        /// is negative. ExportCmd maps each value to a message window or to silence.
        /// </summary>
        public enum NorsavanErrorCode
        {
            eUserCancle = 0,
            eOK = 1,
            eServiceError = -1,
            eServiceException = -2,
            eMoreLate = -3,    //当前版本已是最新版本
            eCopyFileError = -4,
            eNetFail = -5,
            eNetDisconnection = -6,
            eVersionSame = -7,
            eZipError = -8,
            eUnknow = -10
        }

        /// <summary>
        /// Takes the current version from BelroVio.dll's ProductVersion, or a fixed fallback string
        /// when that file is absent, and passes it to CheckUpdate. Only on eOK does it download and
        /// unpack the package for this Revit version number; any other CheckUpdate result is
        /// returned unchanged.
        /// </summary>
        public static App.NorsavanErrorCode UpdateDll(UIApplication uiApplication, ref string message)
        {
            //获取插件当前版本号
            string strDllPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            strDllPath = System.IO.Path.GetDirectoryName(strDllPath);
            string strFullName = System.IO.Path.Combine(strDllPath, "BelroVio.dll");
            string strCurVersion = "5.3.0.4";
            if (File.Exists(strFullName))
                strCurVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(strFullName).ProductVersion;

            string strDownloadURL;
            NorsavanErrorCode errCode = CheckUpdate(strCurVersion, ref message, out strDownloadURL);
            if (errCode == NorsavanErrorCode.eOK)
            {
                errCode = Update(strDownloadURL, strDllPath, uiApplication.Application.VersionNumber, ref message);
                m_strExecutingAssemblyPath = "";
            }

            return errCode;
        }

        /// <summary>
        /// Posts {"type":"Revit","version":...} to the UpdateURL setting and checks the reply in
        /// this order. A request failure gives eServiceError with the exception text. SUCCESS with
        /// no data gives eMoreLate, and any other code gives eServiceException. A server version
        /// that is not strictly newer gives eVersionSame, and one equal to _IgnoreVersion gives
        /// eUserCancle without asking. Otherwise the modal Update window decides between eOK, which
        /// sets the download URL, and eUserCancle.
        /// </summary>
        private static NorsavanErrorCode CheckUpdate(string strCurVersion, ref string message, out string strDownloadURL)
        {
            strDownloadURL = "";

            string strUrl = GetConfigString("UpdateURL", "http://updates.example/api/plugins/checkVersion", "BelroVio.json");
            string strParam = "{\"type\":\"Revit\",\"version\":\"" + strCurVersion + "\"}";


            string strResJson = null;
            try
            {
                strResJson = NetGetUpdateInfo(strUrl, strParam);
            }
            catch (Exception e)
            {
                message = e.Message;
                return NorsavanErrorCode.eServiceError;
            }

            // The anonymous object only gives DeserializeAnonymousType the shape to fill; a null
            // data value in the reply leaves obj.data null.
            var obj = new { code = "", message = "", data = new { id = "", version = "", url = "", updateDate = "", updates = "", type = "" } };
            obj = JsonConvert.DeserializeAnonymousType(strResJson, obj);

            if (obj.code == "SUCCESS" && obj.data == null)
            {
                return NorsavanErrorCode.eMoreLate;
            }
            else if (obj.code != "SUCCESS")
            {
                message = "远程服务器返回的数据异常。";
                return NorsavanErrorCode.eServiceException;
            }


            if (1 != VersionCompair(obj.data.version, strCurVersion))
            {
                return NorsavanErrorCode.eVersionSame;
            }

            string strIgnoreVersion = GetConfigString("_IgnoreVersion", "0.0.0.0", "BelroVio.json");
            if (VersionCompair(obj.data.version, strIgnoreVersion) == 0)
            {
                return NorsavanErrorCode.eUserCancle;
            }

            // The Update window reads this list by position: [0] current version, [1] new version,
            // [2] release date, [3] update notes.
            List<string> infos = new List<string>();
            infos.Add(strCurVersion);
            infos.Add(obj.data.version);
            infos.Add(obj.data.updateDate);
            infos.Add(obj.data.updates);
            Update updateWindow = new Update(infos);
            updateWindow.ShowDialog();
            if (updateWindow.needUpdate)
            {
                strDownloadURL = obj.data.url;
                return NorsavanErrorCode.eOK;
            }
            // A decline stores the offered version, so that same version returns eUserCancle
            // silently on later checks, while a different newer version is still shown.
            SetConfigString("_IgnoreVersion", obj.data.version, "BelroVio.json");

            return NorsavanErrorCode.eUserCancle;
        }

        /// <summary>
        /// Downloads the package to a GUID-named zip in the temp folder, then writes matching
        /// entries flat into strDllPath. The download repeats while Download reports
        /// eNetDisconnection and the user picks Retry; any other non-OK result ends the method.
        /// Example with strRevitVer V: entries "V/a.dll" and "a.dll" are both written as a.dll,
        /// while "W/a.dll" is skipped.
        /// </summary>
        private static NorsavanErrorCode Update(string strDownloadURL, string strDllPath, string strRevitVer, ref string message)
        {

            string strTempFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString() + ".zip");
            while (true)
            {
                try
                {
                    NorsavanErrorCode errCodeD = Download(strDownloadURL, strTempFile, ref message);
                    if (NorsavanErrorCode.eOK == errCodeD)
                    {
                        break;
                    }
                    else if (NorsavanErrorCode.eNetDisconnection == errCodeD)
                    {
                        // Only a Retry button is offered; closing the dialog any other way returns
                        // something other than Retry and ends the update with eNetDisconnection.
                        if (Autodesk.Revit.UI.TaskDialogResult.Retry != ShowTaskDialog("BOS插件更新", "插件更新失败，当前网络状态不佳，请稍后重试！", "", 65535, Autodesk.Revit.UI.TaskDialogCommonButtons.Retry))
                        {
                            return NorsavanErrorCode.eNetDisconnection;
                        }

                    }
                    else
                    {
                        return errCodeD;
                    }

                }
                catch (Exception e)
                {
                    // Anything Download throws instead of reporting ends the update as eUnknow.
                    message = e.Message;
                    return NorsavanErrorCode.eUnknow;
                }
            }


            try
            {
                bool bCopy = false;
                using (ZipArchive ziparc = ZipFile.OpenRead(strTempFile))
                foreach (ZipArchiveEntry entry in ziparc.Entries)
                {
                    string strDir = System.IO.Path.GetDirectoryName(entry.FullName);
                    // Contains is a substring test on the entry's whole directory path; root
                    // entries have an empty directory and are kept for every Revit version.
                    if (!string.IsNullOrEmpty(strDir) && !strDir.Contains(strRevitVer))
                        continue;
                    // An empty Name marks a folder entry. BelroVio.json, ZalveTo.dll, .txt and
                    // .addin files are never written, so those files on disk stay as they are.
                    if (string.IsNullOrEmpty(entry.Name) || entry.Name == "BelroVio.json" || entry.Name == "ZalveTo.dll" || System.IO.Path.GetExtension(entry.Name) == ".txt" || System.IO.Path.GetExtension(entry.Name) == ".addin")
                        continue;

                    using (Stream stream = entry.Open())
                    using (Stream localFile = new System.IO.FileStream(System.IO.Path.Combine(strDllPath, entry.Name), FileMode.Create))
                    {
                        // Copies one byte at a time; FileMode.Create first truncates any existing
                        // file with the same name.
                        int iByte = -1;
                        while ((iByte = stream.ReadByte()) != -1)
                        {
                            localFile.WriteByte((byte)iByte);
                        }
                    }

                    // Set once any entry is written; if no entry matched, eZipError is returned
                    // after the temp zip is deleted.
                    bCopy = true;
                }
                File.Delete(strTempFile);

                if (!bCopy)
                    return NorsavanErrorCode.eZipError;   //zip没有文件
            }
            catch (Exception e)
            {
                message = e.Message;
                return NorsavanErrorCode.eCopyFileError;   //拷贝文件错误
            }


            return NorsavanErrorCode.eOK;
        }


        /// <summary>
        /// Sends content as a UTF-8 JSON POST body and returns the whole response decoded as UTF-8.
        /// Errors, including HTTP error statuses that GetResponse raises as WebException, reach the
        /// catch in CheckUpdate.
        /// </summary>
        private static string NetGetUpdateInfo(string url, string content)
        {
            string strJson = "";

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            byte[] bodyBytes = Encoding.UTF8.GetBytes(content);
            request.ContentLength = bodyBytes.Length;
            using (var reqStream = request.GetRequestStream())
            {
                reqStream.Write(bodyBytes, 0, bodyBytes.Length);
                reqStream.Close();
            }
            var response = (HttpWebResponse)request.GetResponse();
            using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                strJson = sr.ReadToEnd();
            }
            return strJson;
        }

        /// <summary>
        /// Streams fileUrl into filePath in 1024-byte chunks. A failure to start the request gives
        /// eNetFail, a failure to create the local file gives eCopyFileError, and an error during
        /// transfer gives eNetDisconnection, which Update offers to retry. Once the local file is
        /// open, the finally block closes both streams on every path.
        /// </summary>
        private static NorsavanErrorCode Download(string fileUrl, string filePath, ref string message)
        {
            Stream netStream = null;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(fileUrl);
                netStream = (request.GetResponse() as HttpWebResponse).GetResponseStream();
            }
            catch (Exception e)
            {
                message = e.Message;
                return NorsavanErrorCode.eNetFail;
            }

            Stream localFile = null;
            try
            {
                localFile = new System.IO.FileStream(filePath, FileMode.Create);
            }
            catch (Exception e1)
            {
                message = "本地无法保存到临时目录:" + e1.Message;
                netStream.Close();
                return NorsavanErrorCode.eCopyFileError;
            }

            try
            {
                byte[] bytes = new byte[1024];
                // Read returns 0 only at the end of the stream, which ends the loop; a short read
                // just writes fewer bytes.
                int iByte = netStream.Read(bytes, 0, bytes.Length);
                while (iByte > 0)
                {
                    localFile.Write(bytes, 0, iByte);
                    iByte = netStream.Read(bytes, 0, bytes.Length);
                }
            }
            catch (Exception e2)
            {
                return NorsavanErrorCode.eNetDisconnection;
            }
            finally
            {
                localFile.Close();
                netStream.Close();
            }

            if (System.IO.File.Exists(filePath))
            {
                return NorsavanErrorCode.eOK;
            }
            else
            {
                message = "文件下载完成后无法保存到指定位置:" + filePath;
                return NorsavanErrorCode.eCopyFileError;
            }
        }

        private static short VersionCompair(string newVersion, string curVersion)
        {
            string[] saNew = newVersion.Split('.');
            string[] saCur = curVersion.Split('.');
            for (int i = 0; i < 4; i++)
            {
                int iNew, iCur;
                if (saNew.Length <= i)
                    iNew = 0;
                else if (!int.TryParse(saNew[i], out iNew))
                    iNew = 0;
                if (saCur.Length <= i)
                    iCur = 0;
                else if (!int.TryParse(saCur[i], out iCur))
                    iCur = 0;
                if (iNew != iCur)
                {
                    if (iNew > iCur) return 1;
                    if (iNew < iCur) return -1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns the string value of key from the JSON object in ConfigFileName beside this
        /// assembly. If the file exists but lacks the key, the key is added with defaultValue and
        /// the file is rewritten indented. A missing file, invalid JSON or a root that is not an
        /// object returns defaultValue and writes nothing.
        /// </summary>
        private static string GetConfigString(string key, string defaultValue, string ConfigFileName = "BelroVio.json")
        {
            string strPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            strPath = Path.GetDirectoryName(strPath);
            string strIniPathName = Path.Combine(strPath, ConfigFileName);

            if (System.IO.File.Exists(strIniPathName))
            {
                try
                {
                    Newtonsoft.Json.Linq.JObject obj;
                    using (StreamReader sr = new StreamReader(strIniPathName))
                    using (Newtonsoft.Json.JsonTextReader reader = new Newtonsoft.Json.JsonTextReader(sr))
                        obj = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.Linq.JToken.ReadFrom(reader);
                    var objItem = obj[key];

                    if (objItem != null)
                    {
                        return objItem.Value<string>();
                    }
                    else
                    {
                        var v = new Newtonsoft.Json.Linq.JProperty(key, defaultValue);
                        obj.Add(v);

                        System.IO.File.WriteAllText(strIniPathName, obj.ToString(Newtonsoft.Json.Formatting.Indented));
                    }
                }
                catch (Exception e)
                {
                    return defaultValue;
                }
            }
            return defaultValue;
        }
        /// <summary>
        /// Sets or adds key in the same JSON file and rewrites it indented. Nothing is written when
        /// the file is absent, and read or write errors are swallowed, so the caller cannot tell
        /// whether the value was stored.
        /// </summary>
        private static void SetConfigString(string key, string value, string ConfigFileName = "BelroVio.json")
        {
            string strPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            strPath = Path.GetDirectoryName(strPath);
            string strIniPathName = Path.Combine(strPath, ConfigFileName);

            if (System.IO.File.Exists(strIniPathName))
            {
                try
                {
                    Newtonsoft.Json.Linq.JObject obj;
                    using (StreamReader sr = new StreamReader(strIniPathName))
                    using (Newtonsoft.Json.JsonTextReader reader = new Newtonsoft.Json.JsonTextReader(sr))
                        obj = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.Linq.JToken.ReadFrom(reader);
                    var objItem = obj[key];

                    if (objItem != null)
                        obj[key] = value;
                    else
                        obj.Add(new Newtonsoft.Json.Linq.JProperty(key, value));

                    System.IO.File.WriteAllText(strIniPathName, obj.ToString(Newtonsoft.Json.Formatting.Indented));
                }
                catch (Exception e)
                {
                }
            }
        }

        /// <summary>
        /// Shows a modal Revit TaskDialog and returns the button pressed. icon is cast directly to
        /// TaskDialogIcon, and expanded content is set only when strExpend is non-empty.
        /// </summary>
        public static TaskDialogResult ShowTaskDialog(string strTitle, string strContent, string strExpend = "", int icon = 0, TaskDialogCommonButtons buttons = TaskDialogCommonButtons.Ok)
        {
            TaskDialogIcon revitMessageIcon = (TaskDialogIcon)icon;
            TaskDialog td = new TaskDialog(strTitle);
            td.MainContent = strContent;
            td.MainIcon = revitMessageIcon;
            td.CommonButtons = buttons;

            if (strExpend != "")
                td.ExpandedContent = strExpend;

            return td.Show();
        }
    }

    public class Program
    {
        static void Main(string[] args)
        {

        }
    }
}
