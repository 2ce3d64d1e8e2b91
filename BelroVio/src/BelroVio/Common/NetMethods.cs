/*
 * Wraps the calls to a remote model service: signing in, creating a model, uploading files,
 * listing and deleting them, starting and cancelling parsing, and reading parse progress. Each
 * method builds its own HttpClient, blocks on the request with Wait, and deserializes the JSON
 * reply into Returndata<T>, whose code, message and data fields carry the server's answer.
 * GetAccessTokenAsync has to run first, because it sets APIUrl, on which every other URL is built;
 * the other calls also read the access token and model database from UserInfoMethod. CreateModel
 * stores the returned key in the static modelKey, which upload, file listing, delete, parse and
 * cancel then send, so these calls all act on one current model. Failures mostly come back as
 * null, with a message placed in the rstString reference.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;

namespace BelroVio.Common
{
    /// <summary>
    /// Holds the request methods and the static state they share. modelKey and APIUrl are written
    /// by the calls themselves, and the sign-in details are kept for ThreadUpload.
    /// </summary>
    internal static class NetMethods
    {
        //登录
        public static Returndata<LoginData> GetAccessTokenAsync(string configAddress, string appKey, string userName, string password, bool isRemember, ref string rstString)
        {
            // The app key is part of the path, so a wrong key is answered by the server with a
            // code, which is mapped to a message below, rather than failing as a connection error.
            var url = configAddress + "/bospersonnelservice/" + appKey + "/users/login";
            HttpClient client = new HttpClient();
            // The credentials go as multipart form fields. isRemember is sent as bool.ToString, so
            // the field reads True or False.
            var values = new MultipartFormDataContent();
            values.Add(new StringContent(userName), "name");
            values.Add(new StringContent(password), "password");
            values.Add(new StringContent(isRemember.ToString()), "isRemember");
            Returndata<LoginData> returndata = null;
            try
            {
                // Wait blocks the calling thread. A connection failure surfaces from Wait as an
                // AggregateException, which is caught below.
                var response = client.PostAsync(url, values);
                response.Wait();
                var responseString = response.Result.Content.ReadAsStringAsync();
                responseString.Wait();
                returndata = JsonConvert.DeserializeObject<Returndata<LoginData>>(responseString.Result);
                rstString = returndata.message;
                // APIUrl is set after any reply that parses, whether or not the sign-in succeeded,
                // so all later calls go to this environment.
                APIUrl = configAddress + "/norsavan3dengine";
                // Two known codes get a local message in place of the server's. Any other code
                // keeps returndata.message.
                if (returndata.code == "USER_NO_EXIST")
                {
                    rstString = "用户名/手机号不存在！";
                }
                if (returndata.code == "APP_NO_EXIST_ERROR")
                {
                    rstString = "应用key不存在或输入错误！";
                }
            }
            catch (System.InvalidOperationException ex)
            {
                rstString = "环境地址设置错误，无法登录！";
                return null;
            }
            catch (AggregateException ex)
            {
                rstString = "网络错误，无法登录！";
                return null;
            }
            catch (Exception ex)
            {
                rstString = "无法登录，请检查环境地址设置或与技术人员联系！";
                return null;
            }
            return returndata;
        }

        /// <summary>
        /// Creates a model in the current model database. On code SUCCESS it keeps the new modelKey
        /// for the later calls; on any other code it returns the reply and leaves the stored key as
        /// it was.
        /// </summary>
        public static Returndata<CreateModelData> CreateModel(string modelName, ref string rstString)
        {
            string url = APIUrl + "/api/" + UserInfoMethod.modelDb + "/models";
            HttpClient client = new HttpClient();
            // The token is sent as the bare Authorization value, with no scheme word in front of
            // it.
            client.DefaultRequestHeaders.Add("Authorization", UserInfoMethod.accessToken);
            var jobject = new JObject();
            jobject.Add("modelName", modelName);
            // The body is a JSON object holding only modelName, sent with content type
            // application/json.
            var content = new StringContent(jobject.ToString());
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            Returndata<CreateModelData> returndata = null;
            try
            {
                var task = client.PostAsync(url, content);
                task.Wait();
                var responseString = task.Result.Content.ReadAsStringAsync();
                returndata = JsonConvert.DeserializeObject<Returndata<CreateModelData>>(responseString.Result);
                responseString.Wait();
                if (returndata.code == "SUCCESS")
                {
                    modelKey = returndata.data.modelKey;
                }
            }
            catch (AggregateException ex)
            {
                rstString = "网络错误！";
                return null;
            }
            catch (Exception ex) { rstString = ex.ToString(); return null; }
            return returndata;
        }

        /// <summary>
        /// Sends one file as multipart form data, together with the current modelKey and the given
        /// fileId. rstString ends as a success text, the server's message, or an unknown-error
        /// text.
        /// </summary>
        public static Returndata<UploadPostData> UploadData(string filePath, string fileId, ref string rstString)
        {
            string url = APIUrl + "/api/" + UserInfoMethod.modelDb + "/models/files";
            HttpClient client = new HttpClient();
            // 3000 seconds is 50 minutes, against HttpClient's default of 100 seconds. When it
            // runs out, Wait raises an AggregateException, so a timeout is reported as the network
            // error below.
            client.Timeout = TimeSpan.FromSeconds(3000);
            client.DefaultRequestHeaders.Add("Authorization", UserInfoMethod.accessToken);
            var values = new MultipartFormDataContent();
            values.Add(new StringContent(modelKey), "modelKey");
            string responseString = "";
            Returndata<UploadPostData> returndata = null;
            try
            {
                // The part name "file" carries the original file name, so the server sees the same
                // name as on disk. A file that can't be read ends in the general catch below.
                values.Add(new ByteArrayContent(File.ReadAllBytes(filePath)), "file", System.IO.Path.GetFileName(filePath));
                values.Add(new StringContent(fileId), "fileId");
                var task = client.PostAsync(url, values);
                // uploading is true only while the request is pending. The finally block clears it
                // on success and on every failure path.
                uploading = true;
                task.Wait();
                var result = task.Result.Content.ReadAsStringAsync();
                result.Wait();
                responseString = result.Result;
                returndata = JsonConvert.DeserializeObject<Returndata<UploadPostData>>(result.Result);
            }
            catch (AggregateException ex)
            {
                // ThreadUpload.UploadGroup compares rstString with this exact text to decide
                // whether to pause and retry. Changing the wording changes that behaviour.
                rstString = "网络错误，无法上传";
                return null;
            }
            catch (Exception ex) { rstString = ex.ToString()+" "+ responseString; return null; }
            finally { uploading = false; }
            // This is reached only when no exception occurred. Code SUCCESS wins, then any server
            // message, then a generic fallback.
            if (returndata != null && returndata.code != null && returndata.code == "SUCCESS")
            {
                rstString = "上传成功";
            }
            else if(returndata!=null&& returndata.message!=null)
            {
                rstString = returndata.message;
            }else
            {
                rstString = "未知错误";
            }
            return returndata;
        }

        /// <summary>
        /// Lists the files stored under the current modelKey, which goes unescaped into the query
        /// string. Every failure returns null, with the exception text as the message.
        /// </summary>
        public static Returndata<string[]> GetUploadFiles(ref string rstString)
        {
            string url = APIUrl + "/api/" + UserInfoMethod.modelDb + "/models/files?modelKey=" + modelKey;
            HttpClient client = new HttpClient();
            client.DefaultRequestHeaders.Add("Authorization", UserInfoMethod.accessToken);
            Returndata<string[]> returndata = null;
            try
            {
                var task = client.GetAsync(url);
                task.Wait();
                var responseString = task.Result.Content.ReadAsStringAsync();
                responseString.Wait();
                returndata = JsonConvert.DeserializeObject<Returndata<string[]>>(responseString.Result);
            }
            catch (Exception ex) { rstString = ex.ToString(); return null; }
            return returndata;
        }

        /// <summary>
        /// Reads the per-group status of the given modelKey and collects the groups whose value is
        /// 2. The list is created before the request, so the caller gets a list, never null, even
        /// when the call fails.
        /// </summary>
        public static Returndata<object> GetModelStatus(out List<string> fishedGroupList, ref string rstString, string modelKey)
        {
            string url = APIUrl + "/api/" + UserInfoMethod.modelDb + "/models/status?modelKey=" + modelKey;
            HttpClient client = new HttpClient();
            fishedGroupList = new List<string>();
            client.DefaultRequestHeaders.Add("Authorization", UserInfoMethod.accessToken);
            Returndata<object> returndata = null;
            try
            {
                var task = client.GetAsync(url);
                task.Wait();
                var responseString = task.Result.Content.ReadAsStringAsync();
                responseString.Wait();
                returndata = JsonConvert.DeserializeObject<Returndata<object>>(responseString.Result);
                if (returndata.data != null)
                {
                    // The data object is flattened by stripping quotes, braces, whitespace and
                    // line breaks, then split on commas. For example, {"单文件": 2, "PlanViews_1": 1}
                    // gives "单文件:2" and "PlanViews_1:1", so only 单文件 is collected; an empty
                    // object gives no pair. A group name containing ':' or ',' would be split wrongly.
                    string[] groupName = returndata.data.ToString().Replace("\"", "").Replace("\r", "").Replace("\n", "").Replace(" ", "").Replace("}", "").Replace("{", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string s in groupName)
                    {
                        // The text after the first colon is the status. An entry without a colon
                        // makes Split(':')[1] throw; the general catch then returns null, and the
                        // groups already added stay in the list.
                        string key = s.Split(':')[0];
                        if (s.Split(':')[1] == "2")
                        {
                            fishedGroupList.Add(key);
                        }
                    }
                }
            }
            catch (AggregateException ex)
            {
                rstString = "网络错误，无法获取历史上传记录！";
                return null;
            }
            catch (Exception ex)
            {
                // rstString is left unchanged on this path, so IsContinueExprot supplies its own
                // text when it finds rstString empty.
                return null;
            }
            return returndata;
        }

        /// <summary>
        /// Fetches the list of models, filtered when arguments are given. A null name or a status
        /// of -1 means that filter is left out.
        /// </summary>
        public static Returndata<UploadedModel[]> GetFinishedModelLog(ref string rstString, string name = null, int status = -1)
        {
            string url = APIUrl + "/api/" + UserInfoMethod.modelDb + "/models/list";
            HttpClient client = new HttpClient();
            client.DefaultRequestHeaders.Add("Authorization", UserInfoMethod.accessToken);
            // The form content is built but never attached, because the request below is a GET;
            // the filters go into the query string instead.
            MultipartFormDataContent values = new MultipartFormDataContent();
            if (name != null)
                values.Add(new StringContent(name), "name");
            if (status != -1)
                values.Add(new StringContent(status.ToString()), "status");
            if (name != null)
                url += "?name=" + Uri.EscapeDataString(name);
            if (status != -1)
                url += (name != null ? "&" : "?") + "status=" + status;
            Returndata<UploadedModel[]> returndata = null;
            // Starting the request and the wait are guarded together, so any fault there, an
            // unusable address included, is reported as a connection problem.
            System.Threading.Tasks.Task<HttpResponseMessage> task;
            try
            { task = client.GetAsync(url); task.Wait(); }
            catch { rstString = "请检查网络连接"; return null; }
            // A response has arrived here, whatever its HTTP status. A body that does not parse,
            // or that parses to null, ends in the catch with the exception text.
            try
            {
                var responseString = task.Result.Content.ReadAsStringAsync();
                responseString.Wait();
                returndata = JsonConvert.DeserializeObject<Returndata<UploadedModel[]>>(responseString.Result);
                rstString = returndata.message;
            }
            catch (Exception ex) { rstString = ex.ToString(); return null; }
            return returndata;
        }


        /// <summary>
        /// Removes uploaded files from the current modelKey with a DELETE request that has a JSON
        /// body. A null or empty files array still sends an empty files list.
        /// </summary>
        public static Returndata<string> DeleteUploadedData(string[] files, ref string rstString)
        {
            string url = APIUrl + "/api/" + UserInfoMethod.modelDb + "/models/files";
            HttpClient client = new HttpClient();
            client.DefaultRequestHeaders.Add("Authorization", UserInfoMethod.accessToken);
            JObject content = new JObject();
            content.Add("modelKey", modelKey);
            JArray farry = new JArray();
            if (files != null && files.Length > 0)
            {
                foreach (var file in files)
                {
                    farry.Add(file);
                }
            }
            content.Add("files", farry);
            var values = new StringContent(content.ToString());
            values.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            Returndata<string> returndata = null;
            try
            {
                // HttpClient.DeleteAsync takes no content, so an HttpRequestMessage is built by
                // hand to carry the JSON body.
                HttpRequestMessage request = new HttpRequestMessage()
                {
                    Method = System.Net.Http.HttpMethod.Delete,
                    RequestUri = new Uri(url),
                    Content = values,
                };
                var task = client.SendAsync(request);
                task.Wait();
                var responseString = task.Result.Content.ReadAsStringAsync();
                responseString.Wait();
                returndata = JsonConvert.DeserializeObject<Returndata<string>>(responseString.Result);
            }
            catch (Exception ex) { rstString = ex.ToString(); return null; }
            return returndata;
        }

        /// <summary>
        /// Asks the server to parse the given uploaded file keys as one group of the given type.
        /// familyName carries the group name.
        /// </summary>
        public static Returndata<AnalyzingData> StartAnalyzing(string type, string[] fileKeys, ref string rstString, string familyName = "")
        {
            string url = APIUrl + "/api/" + UserInfoMethod.modelDb + "/models/parses";
            HttpClient client = new HttpClient();
            client.DefaultRequestHeaders.Add("Authorization", UserInfoMethod.accessToken);
            var jobject = new JObject();
            jobject.Add("modelKey", modelKey);
            jobject.Add("type", type);
            var jarray = new JArray();
            // fileKeys must not be null. A null array throws here, before the try, so no message
            // is set and the exception reaches the caller.
            foreach (var key in fileKeys)
            {
                jarray.Add(key);
            }
            jobject.Add("files", jarray);
            // The name goes under drawingName for drawings and under familyName for every other
            // type, the model type included.
            if (type == "drawing")
                jobject.Add("drawingName", familyName);
            else
                jobject.Add("familyName", familyName);
            var content = new StringContent(jobject.ToString());
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            Returndata<AnalyzingData> returndata = null;
            try
            {
                var task = client.PostAsync(url, content);
                task.Wait();
                var responseString = task.Result.Content.ReadAsStringAsync();
                responseString.Wait();
                returndata = JsonConvert.DeserializeObject<Returndata<AnalyzingData>>(responseString.Result);
            }
            catch (AggregateException ex)
            {
                rstString = "网络错误，未能发起解析请求！";
                return null;
            }
            catch (Exception ex) { rstString = ex.ToString(); return null; }
            return returndata;
        }

        /// <summary>
        /// Asks the server to stop parsing the current modelKey. A network failure gets a fixed
        /// message; any other failure gets the exception text.
        /// </summary>
        public static Returndata<CancelgData> Cancel(ref string rstString)
        {
            string url = APIUrl + "/api/" + UserInfoMethod.modelDb + "/models/cancel";
            HttpClient client = new HttpClient();
            client.DefaultRequestHeaders.Add("Authorization", UserInfoMethod.accessToken);
            var jobject = new JObject();
            jobject.Add("modelKey", modelKey);
            var content = new StringContent(jobject.ToString());
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            Returndata<CancelgData> returndata = null;
            try
            {
                var task = client.PostAsync(url, content);
                task.Wait();
                var responseString = task.Result.Content.ReadAsStringAsync();
                responseString.Wait();
                returndata = JsonConvert.DeserializeObject<Returndata<CancelgData>>(responseString.Result);
            }
            catch (AggregateException ex)
            {
                rstString = "网络错误，未能发起取消解析请求！";
                return null;
            }
            catch (Exception ex) { rstString = ex.ToString(); return null; }
            return returndata;
        }

        /// <summary>
        /// This is the model acted on by upload, file listing, delete, parse and cancel.
        /// CreateModel sets it on success, and IsContinueExprot sets it from the INI file when an
        /// export resumes.
        /// </summary>
        public static string modelKey = "";
        /// <summary>
        /// Empty until GetAccessTokenAsync receives a reply that parses.
        /// </summary>
        public static string APIUrl = "";
        /// <summary>
        /// True only while UploadData waits on its request.
        /// </summary>
        public static bool uploading = false;
        /// <summary>
        /// These sign-in details are read by ThreadUpload.UploadGroup when it renews the token;
        /// nothing in this class reads them.
        /// </summary>
        public static string ConfigAddress = "";
        public static string AppKey = "";
        public static string UserName = "";
        public static string Password = "";
        public static bool IsAutoLogin = true;

        public class CancelgData
        {
            public string remark { get; set; }
        }

        public class AnalyzingData
        {
            public string percetage { get; set; }
            public string remark { get; set; }
            public string modelKey { get; set; }
            public string status { get; set; }
            public string timestamp { get; set; }
        }

        public class UploadedModel
        {
            /** 模型名称 */
            public string modelName { get; set; }
            /** 模型key*/
            public string modelKey { get; set; }
            /** 文件大小 */
            public string modelSize { get; set; }
            /** 模型状态 */
            public string status { get; set; }
            /** 上传时间 */
            public string timestamp { get; set; }
        }

        /// <summary>
        /// The common envelope of every reply. Callers compare code with strings such as SUCCESS,
        /// and data holds the payload of that call.
        /// </summary>
        public class Returndata<Type>
        {
            /// <summary>
            /// 请求返回结果状态
            /// </summary>
            public string message { get; set; }
            /// <summary>
            /// 返回状态码
            /// </summary>
            public string code { get; set; }
            /// <summary>
            /// 返回数据对象
            /// </summary>
            public Type data { get; set; }
        }

        public class ModelStatus
        {
            public string family { get; set; }
            public string drawind { get; set; }
            public string model { get; set; }
        }

        public class CreateModelData
        {
            public string modelKey { get; set; }
            /** 模型key类型（非业务类型）*/
            public string type { get; set; }
        }

        public class UploadPostData
        {
            public string key { get; set; }
        }

        /// <summary>
        /// Reply data of a sign-in. UploadGroup copies access_token into
        /// UserInfoMethod.accessToken, and the request methods send that value as the Authorization
        /// header.
        /// </summary>
        public class LoginData
        {
            public string access_token { get; set; }
            public string expires { get; set; }
            /// <summary>
            /// 是否第一次登录
            /// </summary>
            public string isFirstLogin { get; set; }
            public string[] modelDb { get; set; }
            public UserData user { get; set; }
        }

        public class UserData
        {
            /// <summary>
            /// 用户ID
            /// </summary>
            public string id { get; set; }
            /// <summary>
            /// 登录名（非业务）
            /// </summary>
            public string name { get; set; }
            /// <summary>
            /// 姓名
            /// </summary>
            public string fullName { get; set; }
            /// <summary>
            /// 手机号
            /// </summary>
            public string telephone { get; set; }
            /// <summary>
            /// 是否激活
            /// </summary>
            public string active { get; set; }
            /// <summary>
            /// 创建人
            /// </summary>
            public string guser { get; set; }
            /// <summary>
            /// 创建时间
            /// </summary>
            public string gtime { get; set; }
            /// <summary>
            /// 用户类型
            /// </summary>
            public string userType { get; set; }
            /// <summary>
            /// 公司名称
            /// </summary>
            public string company { get; set; }
            /// <summary>
            /// 邮箱
            /// </summary>
            public string email { get; set; }
            /// <summary>
            /// 联系人
            /// </summary>
            public string contact { get; set; }
            /// <summary>
            /// 最近登录时间
            /// </summary>
            public string lastLoginTime { get; set; }
            /// <summary>
            /// 注册时间
            /// </summary>
            public string registerTime { get; set; }
            /// <summary>
            /// 全局惟一ID
            /// </summary>
            public string guid { get; set; }
            /// <summary>
            /// 我的应用
            /// </summary>
            public string myApps { get; set; }
            /// <summary>
            /// 我的应用个数
            /// </summary>
            public string appCount { get; set; }
        }

        /// <summary>
        /// GetAccessTokenAsync compares the code strings directly and does not use this enum.
        /// </summary>
        public enum LogInRst
        {
            SUCCESS,//正常登录
            MISSING_REQUIRED_PARAMETERS,
            USER_LOCK,
            USER_NO_EXIST,
            USER_NOT_PERMIT,
            LOGIN_ERROR,
            USER_NOT_ACTIVE,//用户未激活
        }
    }
}
