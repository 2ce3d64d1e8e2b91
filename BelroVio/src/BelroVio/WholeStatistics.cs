/*
 * A plain container of per-export collections and counters, all public fields. The constructor
 * allocates every collection, so none starts null. Dispose empties the collections so the same
 * object can serve the next export. The int counters, including the _n bases, are neither set by
 * the constructor nor reset by Dispose, so they start at 0 and keep their values until assigned.
 */
using System.Collections.Generic;

namespace BelroVio
{
    /// <summary>
    /// 一次导出的统计数据（由 ExportMonitor 读写）；_n 开头的是继续导出时从 Stamp.ini 恢复的基数
    /// </summary>
    public class WholeStatistics
    {
        public List<string> _LstIdUnableToRead;
        public List<string> _LstIdGiveupByConfig;
        public List<string> _LstIdNoGeom;
        public List<string> _LstIdExportByAddtion;
        /// <summary>
        /// A HashSet, so adding the same id twice keeps one entry.
        /// </summary>
        public HashSet<string> _hsIdExported;
        public Dictionary<string, int> _MapIdRepeat;
        public List<KeyValuePair<string, int>> _LstRevitLink;
        public List<KeyValuePair<string, string>> _LstNotFindImage;
        public List<KeyValuePair<string, string>> _LstAddtionInfo;
        /// <summary>
        /// A stack, so Pop returns the id pushed most recently.
        /// </summary>
        public Stack<string> _LstIdPeocessing;

        public int _LstCADLink;
        public int _FindedByElementNumAPI;
        public int _MeshNum;
        public int _CombinedMeshNum;
        public int _SameMeshNum;
        public int _CheckRepeadTimes;
        public int _BiuTimes;
        public int _CombineTimes;

        /// <summary>
        /// These bases are separate from the collections above, so clearing a collection does not
        /// change its _n count.
        /// </summary>
        public int _nLstIdUnableToRead;
        public int _nLstIdGiveupByConfig;
        public int _nLstIdNoGeom;
        public int _nhsIdExported;
        public int _nMapIdRepeat;
        public int _nLstRevitLink;
        public int _nLstCADLink;

        public WholeStatistics()
        {
            _LstIdUnableToRead = new List<string>();
            _LstIdGiveupByConfig = new List<string>();
            _LstIdNoGeom = new List<string>();
            _LstIdExportByAddtion = new List<string>();
            _hsIdExported = new HashSet<string>();
            _MapIdRepeat = new Dictionary<string, int>();
            _LstRevitLink = new List<KeyValuePair<string, int>>();
            _LstNotFindImage = new List<KeyValuePair<string, string>>();
            _LstAddtionInfo = new List<KeyValuePair<string, string>>();
            _LstIdPeocessing = new Stack<string>();
        }

        /// <summary>
        /// 清空各集合，对象仍可继续使用
        /// </summary>
        public void Dispose()
        {
            // The class does not declare IDisposable, so this runs only when called directly, and
            // it leaves every int field unchanged.
            _LstIdUnableToRead.Clear();
            _LstIdGiveupByConfig.Clear();
            _LstIdNoGeom.Clear();
            _LstIdExportByAddtion.Clear();
            _hsIdExported.Clear();
            _MapIdRepeat.Clear();
            _LstRevitLink.Clear();
            _LstNotFindImage.Clear();
            _LstAddtionInfo.Clear();
            _LstIdPeocessing.Clear();
        }
    }
}
