using System;
using System.IO;

namespace BralaVo
{
    public class CollectWriter
    {
        public int SizePreFile = Int32.MaxValue;
        public int _JsonFileNum = 0;
        private int _EntityCount = 0;
        private uint JsonType = 1;
        public string CollectName
        {
            get; private set;
        }
        //json文件用SteamWriter 表示
        public System.IO.TextWriter WriterStream
        {
            get; protected set;
        }
        //json文件存放路径
        public string FloderPath
        {
            get; protected set;
        }
        //建立一个集合
        public CollectWriter(string collectName = "", int sizePreFile = Int32.MaxValue,uint jsonType = 1)
        {
            CollectName = collectName;//名称
            SizePreFile = sizePreFile;//每个文件写入的实体数上限
            JsonType = jsonType;

            //设置JSON文件Steam为空
            WriterStream = null;
            _JsonFileNum = 0;
            _EntityCount = 0;
        }
        //写入数据子文件夹
        public void SetFloderPath(string strPath)
        {
            //数据文件夹路径
            FloderPath = Path.Combine(strPath, CollectName);
        }
        //建立的时候创建一个File  文件名以CollectName开头
        private void CreateFileStream()
        {
            // The open file is completed and closed before the next one opens.
            if (WriterStream != null)
            {
                //关闭当前json的文件流
                FinishFile();
            }
            //创建文件流
            string path = Path.Combine(FloderPath, $"{CollectName}-{QuadeZo.NorsavanManagerElementGroup.s_nGroupIndex}-{_JsonFileNum++}.json");
            BelroVio.LogManager.Info($"写入文件-", CollectName, ":", path);

            WriterStream=File.CreateText(path);
            //开始Json文件的第一个对象块
            BeginJsonObject();
        }
        //结束构建
        public void GroupEnd()
        {
            //根据文件大小重新建立文件
            CreateFileStream();
            _EntityCount = 0;
        }

        //文件大小判断
        public bool FileSwitch()
        {
            // With the default Int32.MaxValue this never reports a switch.
            return (_EntityCount >= SizePreFile);
        }

        //写入缓冲数据
        //strIX 几德元数据ID
        //jGeo Json体
        public void FlushOneData(string strIX, Newtonsoft.Json.Linq.JObject jGeo)
        {
            if (WriterStream == null)
            {
                //建立新的文件
                CreateFileStream();
                _EntityCount = 0;
            }
            if (jGeo != null)
            {
                // The comma goes before every entry except the first in the current file, since
                // the count resets with each new file.
                if (_EntityCount > 0)//数组中插入分隔符
                    WriterStream.Write(",");

                // Type 1 writes each entry as a member keyed by strIX inside an object; type 2
                // writes bare objects into an array.
                if (JsonType == 1)
                    WriterStream.Write("\"" + strIX + "\":");  //Json文件为v1的数据格式
                WriterStream.Write(jGeo.ToString(Newtonsoft.Json.Formatting.None));
                _EntityCount++;
            }
        }

        //关闭文件流
        public void FinishFile()
        {
            if (WriterStream == null) return;
            long lLength = 0;
            string strName = "";
            try
            {
                EndJsonObject();
                // Flush first so the stream length includes buffered text before it is checked.
                WriterStream.Flush();
                lLength = (WriterStream as StreamWriter).BaseStream.Length;//M
                strName = ((WriterStream as StreamWriter).BaseStream as FileStream).Name;
            }
            catch (System.Exception ex)
            {
                // An unfinished file is neither kept as data nor deleted as empty: the export fails.
                BelroVio.LogManager.Info($"CollectWriter->FinishFile:" + ex.Message);
                throw;
            }
            finally
            {
                // Close runs even if writing the closing bracket fails, so the file handle is
                // released, and the writer is dropped, so the next data opens a new file.
                WriterStream.Close();
                WriterStream = null;
            }
            //小于5个字母 说明为空文件 删除文件
            if (lLength < 5)
            {
                File.Delete(strName);
                // Giving back the number lets the next file take the name of the deleted one, so
                // numbering stays without gaps.
                if (_JsonFileNum > 0)
                    _JsonFileNum--;
            }
            else
            {
                string strNameKey = Path.Combine(CollectName, Path.GetFileName(strName));
                // The finished file is recorded under the group's section, keyed by collection and
                // file name, with "false".
                INIMethod.INIHelper.WriteIniKey(QuadeZo.NorsavanManagerElementGroup.s_strGroupName, strNameKey, "false");
            }
        }
        //开始json文件
        public void BeginJsonObject()
        {
            if (JsonType == 1)
            {
                WriterStream.Write("{");
            }
            else if (JsonType == 2)
            {
                WriterStream.Write("[");
            }
        }
        //结束json文件
        public void EndJsonObject()
        {
            if (JsonType == 1)
            {
                WriterStream.Write("}");
            }
            else if (JsonType == 2)
            {
                WriterStream.Write("]");
            }
        }
    }
}
