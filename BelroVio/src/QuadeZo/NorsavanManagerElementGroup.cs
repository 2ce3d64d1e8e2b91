/*
 * Exports groups of Revit elements in order. For each group it first records level, category and
 * grid data, then reads every element's property, component, materials and faces through the Revit
 * API on the calling thread, and queues each element to a thread-pool worker that writes them out.
 * The caller blocks on the static s_waitGroup until the group's workers have counted the shared
 * static s_nExportCount down to zero. Groups are gathered into batches by element count, and at
 * each batch boundary the property, material, component and geometry outputs are ended, the batch
 * is noted in the INI file and the upload thread is released. The counters, writers and
 * material-id set are static, shared by all groups, and reset by initStatic at the start of a
 * pass.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QuadeZo;
using BralaVo;
using GalveVan;
using Newtonsoft.Json.Linq;
using ListViewItem = System.Windows.Forms.ListViewItem;
using INIMethod;
using BelroVio;
using BelroVio.Common;
using BelroVio.View;
using System.Threading;

namespace QuadeZo
{
    /// <summary>
    /// Holds the groups in export order; the counters, writers and wait handle it drives are
    /// static, so every instance shares them.
    /// </summary>
    class NorsavanManagerElementGroup
    {
        Autodesk.Revit.DB.Document m_MainDocument;
        public List<QuadeZoGroup> m_listElementGroups = new List<QuadeZoGroup>();
        /// <summary>
        /// Batch threshold: once the elements gathered since the last batch exceed it, ForeachGroup
        /// closes the batch. GroupBegin also uses it as the per-file size for large groups.
        /// </summary>
        public static int m_nElementCount = 1000;

        public Dictionary<string, int> m_listElementGroupsIndex = new Dictionary<string, int>();

        /// <summary>
        /// Set once the current group's workers have all finished. It is created in the signalled
        /// state, so a WaitOne before any group has been queued does not block.
        /// </summary>
        public static ManualResetEvent s_waitGroup = null;

        public NorsavanManagerElementGroup(Document mainDocument)
        {
            m_MainDocument = mainDocument;

            s_waitGroup = new ManualResetEvent(true);
        }

        /// <summary>
        /// Runs on the finalizer thread, clearing each group's elements and the component symbol
        /// list that is shared through NorsavanComponent.
        /// </summary>
        ~NorsavanManagerElementGroup()
        {
            ClearManagerElementGroup();

            if (NorsavanComponent.m_listSymbol != null)
            {
                NorsavanComponent.m_listSymbol.Clear();
            }
        }

        /// <summary>
        /// Each group's element data is cleared before the list is emptied, so a group still
        /// referenced elsewhere is left empty rather than holding its elements.
        /// </summary>
        public void ClearManagerElementGroup()
        {
            if (m_listElementGroups == null)
                return;

            foreach (QuadeZoGroup elementGroup in m_listElementGroups)
            {
               
                    elementGroup.NorsavanGroupClear();
                
            }
            m_listElementGroups.Clear();
            
        }

        /// <summary>
        /// Pass-wide state shared with the exporters: s_strGroupName names the current batch and
        /// s_nGroupIndex counts the batches closed so far. initStatic resets both.
        /// </summary>
        public static int s_nGeometryID = 0;
        public static int s_NodeID = 0;
        /// <summary>
        /// GroupEnd dereferences this upload worker during non-local exports, so it must be
        /// assigned before such a pass.
        /// </summary>
        public static ThreadUpload m_ThreadUpload = null;
        public static string s_strGroupName = "";
        public static int s_nGroupIndex = 0;
        /// <summary>
        /// Resets the pass-wide statics, writers, material-id sets and symbol list, so a new pass
        /// starts at batch 0 with no remembered material ids. ForeachGroup calls it first.
        /// </summary>
        public void initStatic()
        {
            s_nGeometryID = 0;
            s_NodeID = 0;
            s_strGroupName = "";
            s_nGroupIndex = 0;

            NorsavanComponent.s_ComponentWriter = null;
            NorsavanGeometry.s_GeometryWriter = null;
            NorsavanMaterial.s_MaterialWriter = null;
            NorsavanNode.s_NodeWriter = null;
            NorsavanProperty.s_PropertyWriter = null;
            QuadeZoGroup.materialID.Clear();
            NorsavanMaterial.s_MaterialIDSet.Clear();
            NorsavanComponent.m_listSymbol.Clear();
        }

        /// <summary>
        /// nSmallStep skips GroupEnd for the first batches. A batch with index i, counting from 0,
        /// is ended only when i &gt; nSmallStep, so the default -1 ends every batch and a value of
        /// 1 skips batches 0 and 1.
        /// </summary>
        public void ForeachGroup(int nSmallStep = -1)
        {
            initStatic();
            // Opens the progress dialog at 0%; it is advanced after each group.
            DataCenter.ShowDlg(0, true);

            // Records the group count and the temporary output directory in the INI file before
            // any group is exported.
            INIMethod.INIHelper.WriteIniKey("文件属性", "分组数量", m_listElementGroups.Count.ToString());
            INIMethod.INIHelper.WriteIniKey("文件属性", "文件路径", DataCenter.TmpOutputDir);
                int nCount = 0;
                int nCurCount = 0;
                foreach (QuadeZoGroup elementGroup in m_listElementGroups)
                {
                    // A batch takes its name from its first group plus the batch index. For
                    // example, groups A (600 elements), B (500) and C (200) give batch "A_0",
                    // which holds A and B and closes at a count of 1100, and batch "C_1", which
                    // closes because C is the last group.
                    if (nCount == 0)
                    {
                        s_strGroupName = elementGroup.GroupName + "_" + s_nGroupIndex;
                    }
                    // The static count must be set before ForeachElement queues work. Workers
                    // decrement it, and the one that takes it to zero releases s_waitGroup. A
                    // group with no elements queues no worker, so ForeachElement releases it.
                    QuadeZoGroup.s_nExportCount = elementGroup.m_listElements.Count;
                    nCount = nCount + QuadeZoGroup.s_nExportCount;
                    // This has to follow the s_nExportCount assignment, because GroupBegin sizes
                    // the output files from that count.
                    GroupBegin();
                    // Linked-file groups switch the export document, link id and link transform
                    // before anything is read. ForeachElementForTrees takes the document from
                    // these statics, and RevitAPIRead takes the link state from them.
                    if (elementGroup.IsInLinkedFile)
                    {
                        ExportContext.m_exportDeacon.Doc = elementGroup.m_doc;
                        ExportMonitor.RvtLinkId = elementGroup.RvtLinkId;
                        ExportMonitor.IsInLinkedFile = true;
                        ExportMonitor.RevitLinkTransform = elementGroup.RevitLinkTransform;
                    }
                    // Level, category and grid collection runs before the element reads and the
                    // queued exports.
                    elementGroup.ForeachElementForTrees();
                    elementGroup.ForeachElement();

                    // Blocks until the last worker of this group sets the handle. Only after that
                    // is the main document with the identity transform put back and the group
                    // cleared.
                    s_waitGroup.WaitOne();


                    if (elementGroup.IsInLinkedFile)
                    {
                        ExportContext.m_exportDeacon.Doc = m_MainDocument;
                        ExportMonitor.RvtLinkId = string.Empty;
                        ExportMonitor.IsInLinkedFile = false;
                        ExportMonitor.RevitLinkTransform = Transform.Identity;
                    }

                    nCurCount++;

                    // A batch closes once its element count exceeds m_nElementCount or when the
                    // last group is reached, so the group that pushes the count past the threshold
                    // ends the batch it belongs to.
                    if (nCount > m_nElementCount || m_listElementGroups.Count == nCurCount)
                    {
                       
                        LogManager.Info("导出分组:" + s_strGroupName);
                        s_nGroupIndex++;
                        if (s_nGroupIndex - 1> nSmallStep)
                        {
                            // Passes the number of groups still to come, for example 2 after the
                            // third of five groups.
                            GroupEnd(m_listElementGroups.Count - nCurCount);
                        }

                        nCount = 0;
                        
                    }
                    // Frees the group's element data once it has been written; the group stays in
                    // m_listElementGroups but is empty.
                    elementGroup.NorsavanGroupClear();
                    // Progress in percent: the cast makes the division floating-point, so 3 of 4
                    // groups gives 75.
                    DataCenter.ShowDlg((double)nCurCount / m_listElementGroups.Count * 100, false);
                }
        }

        /// <summary>
        /// Sets how many components the writer puts in each file, based on the current group's
        /// size. A group of 800 elements gives 1500 and a group of 2000 gives m_nElementCount,
        /// 1000. Nothing happens while the writer is null, which is how initStatic leaves it.
        /// </summary>
        private void GroupBegin()
        {
            if(NorsavanComponent.s_ComponentWriter != null)
            {
                int sizePerFile = 1500;

                if (QuadeZoGroup.s_nExportCount > 1500)
                {
                    sizePerFile = m_nElementCount;
                }

                NorsavanComponent.s_ComponentWriter.SizePreFile = sizePerFile;
            }
        }

        /// <summary>
        /// Closes one batch. The property, material, component and geometry outputs are ended in
        /// that order with the number of groups still to come, the collected entity geometry is
        /// cleared, and the batch is recorded in the INI file as not yet uploaded.
        /// </summary>
        private void GroupEnd(int nCount)
        {
            NorsavanProperty.GroupEnd(nCount);
            NorsavanMaterial.GroupEnd(nCount);
            NorsavanComponent.GroupEnd(nCount);
            NorsavanGeometry.GroupEnd(nCount);
            EntityGeometryCollect.Instance.ClearGourp();

            INIMethod.INIHelper.WriteIniKey(s_strGroupName,"Upload","false");
            ExportMonitor.UpdataData();

            // For a remote export, each pass of the loop shows a warning dialog while the upload
            // thread reports a pause. Confirming releases the upload thread, waits three seconds,
            // spins until NetMethods.uploading is false and then checks the pause again.
            // Cancelling marks the upload as failed, releases the thread and returns.
            if (!DataCenter.m_bIsLocalExprot)
            {
                while (m_ThreadUpload.m_bUploadPause)
                {
                    
                    Warning dlg = new Warning(5, "当前网络状态不佳，请稍后重试！");
                    dlg.ShowDialog();
                    if (dlg.confirm)
                    {
                        m_ThreadUpload.Set();
                        Thread.Sleep(3000);
                        while (NetMethods.uploading)
                        {
                        };
                    }
                    else
                    {
                        m_ThreadUpload.m_bUploadFail = true;
                        m_ThreadUpload.Set();
                        return;
                    }
                }
            
                // Reached when the pause flag is clear, either at once or after a retry.
                m_ThreadUpload.Set();
                
            }
           

           
        }
    }
    /// <summary>
    /// Pairs an element id, which defaults to -1, with a QuadeZo; its finalizer only drops that
    /// reference.
    /// </summary>
    public class SymbolQuadeZo
    {
        public ElementId m_SymbolID = new Autodesk.Revit.DB.ElementId(-1);
        public QuadeZo m_SymbolQuadeZo;

        ~SymbolQuadeZo()
        {
            m_SymbolQuadeZo = null;
        }
    }
    /// <summary>
    /// Elements of one export group, together with the document and link transform they come from.
    /// ForeachGroup calls ForeachElementForTrees and then ForeachElement, after setting
    /// s_nExportCount to the element count.
    /// </summary>
    public class QuadeZoGroup
    {
        /// <summary>
        /// Static lock shared by every group. It guards creating an element's NorsavanComponent,
        /// and the whole component export step in ExprotElement, including handing nodes to symbol
        /// copies.
        /// </summary>
        public static readonly object s_LockComponent = new Object();
        public Document m_doc;
        public Transform RevitLinkTransform;
        public bool IsInLinkedFile;
        public string RvtLinkId = "";
        public string GroupName = "";
        public List<QuadeZo> m_listElements;
        public ConcurrentDictionary<ElementId, QuadeZo> m_DictQuadeZo = new ConcurrentDictionary<ElementId, QuadeZo>();

       
        
        public ConcurrentDictionary<string, QuadeZo> m_DicSymbol = new ConcurrentDictionary<string, QuadeZo>();

        /// <summary>
        /// Workers still running in the current group, decremented with Interlocked. Because it is
        /// static, it counts for one group at a time.
        /// </summary>
        public static  int s_nExportCount = 0;

        public QuadeZoGroup()
        {
            m_listElements = new List<QuadeZo>();
            
        }

        ~QuadeZoGroup()
        {
            if (m_DicSymbol != null)
                m_DicSymbol.Clear();
            NorsavanGroupClear();
        }

        /// <summary>
        /// Clears each element, which disposes its faces and material nodes, and then empties both
        /// the list and the id map. With a null list nothing is done.
        /// </summary>
        public void NorsavanGroupClear()
        {
            if (m_listElements == null)
                return;

            foreach (QuadeZo element in m_listElements)
            {
                element.QuadeZoClear();
            }
            m_listElements.Clear();
            m_DictQuadeZo.Clear();
        }

        /// <summary>
        /// The handle is reset before the first worker is queued, so ForeachGroup's WaitOne waits
        /// for this group's workers. Each element is read on the calling thread before it is
        /// queued, so reads of later elements overlap with the exports of earlier ones.
        /// </summary>
        public void ForeachElement()
        {
            NorsavanManagerElementGroup.s_waitGroup.Reset();

            foreach (QuadeZo element in m_listElements)
            {
                RevitAPIRead(element);
                ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(ExprotElement), element);
            }
            if (m_listElements.Count == 0)
                NorsavanManagerElementGroup.s_waitGroup.Set();
        }

        /// <summary>
        /// Static across groups and cleared by initStatic, so each material id is fully read only
        /// once per pass. Later duplicates get m_bContinu = false.
        /// </summary>
        public static Dictionary<string, bool> materialID = new Dictionary<string, bool>();

        /// <summary>
        /// Prepares on the calling thread everything the worker needs. It builds a property object
        /// and the element's component, created once, and attaches a material, geometry or pattern
        /// material to each typed node object. ExprotElement then finds them through the same
        /// m_objListType entries.
        /// </summary>
        private void RevitAPIRead(QuadeZo quadeZo)
        {
            NorsavanProperty property = new NorsavanProperty();
            property.RevitAPIRead(quadeZo.m_elementId);
            quadeZo.m_norsavanProperty = property;

            //Revit只存一个组件，如果有多个复制组件节点取名-dup_ID，导出代理通过脚本合并
            NorsavanComponent component = null;
            // The lock is needed because workers for non-symbol elements create components for
            // their copies under the same lock.
            lock (s_LockComponent)
            {
                if (quadeZo.m_norsavanComponent == null)
                {
                    quadeZo.m_norsavanComponent = new NorsavanComponent(quadeZo.m_elementId);
                }
                component = quadeZo.m_norsavanComponent;
            }
            component.RevitAPIRead();
            NorsavanMaterial material = null;
            for (int nIndex = 0; nIndex < quadeZo.m_nListType.Count; nIndex++)
            {
                int nType = quadeZo.m_nListType[nIndex];
                switch (nType)
                {
                    case (int)NorsavanListType.MaterialNode:

                        NorsavanMaterialNode materialNode = (NorsavanMaterialNode)quadeZo.m_objListType[nIndex];

                        material = new NorsavanMaterial();
                        material.m_strMaterialID = materialNode.MaterialId.ToString();
                        if (ExportMonitor.IsInLinkedFile)
                        {
                            material.m_strMaterialID = ExportMonitor.RvtLinkId.ToString() + "_" + material.m_strMaterialID;
                        }

                        // The dedupe key combines the material id, a link prefix and the category
                        // transparency. Id 123 in link L1 at transparency 0.5 gives "L1_123" and
                        // then "trans_50.00_L1_123", so the same material at another transparency
                        // is read separately.
                        if (materialNode.dCategoryTransparency != 0)
                        {
                            material.m_strMaterialID = "trans_" + (materialNode.dCategoryTransparency * 100d).ToString("F2") + "_" + material.m_strMaterialID;
                        }


                        // materialID is a plain Dictionary. It is read and written only on the
                        // calling thread, here and in initStatic, and never by the pool workers.
                        if (!materialID.ContainsKey(material.m_strMaterialID))
                        {
                            material.RevitAPIRead(materialNode);
                            materialID.Add(material.m_strMaterialID, true);
                        }
                        else
                        {
                            material.m_bContinu = false;
                        }

                        material.m_MaterialNode = materialNode;
                        materialNode.m_norsavanMaterial = material;

                        break;
                    case (int)NorsavanListType.Face:

                        NorsavanFaceAndPolymesh faceAndPolymesh = (NorsavanFaceAndPolymesh)quadeZo.m_objListType[nIndex];
                        // Faces point at the element's own component, the same one the worker
                        // later exports.
                        faceAndPolymesh.m_norsavanComponent = component;

                        NorsavanGeometry geometry = new NorsavanGeometry();
                        geometry.RevitAPIRead(faceAndPolymesh);
                        faceAndPolymesh.m_norsavanGeometry = geometry;

                        break;
                    // Pattern materials are read every time, with no id check, and take the node's
                    // colour only when it is valid.
                    case (int)NorsavanListType.PatternNode:

                        NorsavanMaterialNode patterns = (NorsavanMaterialNode)quadeZo.m_objListType[nIndex];
                        NorsavanMaterial patternMaterial = new NorsavanMaterial();
                        patternMaterial.m_strMaterialID = patterns.MaterialId.ToString();
                        if (patterns.color.IsValid)
                            patternMaterial.m_color = patterns.color;
                        patternMaterial.RevitAPIRead(patterns);
                        patterns.m_norsavanMaterial = patternMaterial;

                        break;
                }
            }
        }

        public static int s_nComIndex = 0;
        public static object s_objLock = new object();
        /// <summary>
        /// Thread-pool worker for one element. It exports the properties, then walks the typed
        /// entries in order to apply instance transforms and write materials and faces. It then
        /// exports components under s_LockComponent and finally decrements s_nExportCount; the
        /// worker that reaches zero releases ForeachGroup.
        /// </summary>
        private void ExprotElement(object state)
        {
            QuadeZo element = (QuadeZo)state;

           
            // A non-symbol element with copies records the copy count as dupTime, which each of
            // its faces passes to GeometryExprot.
            if(element.m_bSymbol == false)
            {
                if (element.m_listSybolElement != null)
                {
                    element.m_norsavanComponent.dupTime = element.m_listSybolElement.Count;
                }
            }
            element.m_norsavanProperty.PropertyExprot();

            //单个元素导出
            NorsavanMaterial fillPatternMaterial = null;
            NorsavanMaterial backbroundFillPatternMaterial = null;
            NorsavanMaterial lineMaterial = null;
            
            for (int nIndex = 0; nIndex < element.m_nListType.Count; nIndex++)
            {
                int nType = element.m_nListType[nIndex];
                switch (nType)
                {
                    case (int)NorsavanListType.Curve:
                        continue;
                    // Push and pop nodes compose the component's active transform in list order. A
                    // pop multiplies by the inverse of the pop node's transform, which undoes a
                    // push of that same transform. If Inverse throws, the transform is left as it
                    // was.
                    case (int)NorsavanListType.AddSymbolPushNode:
                        EleInstanceNode pushNode = (EleInstanceNode)element.m_objListType[nIndex];
                        element.m_norsavanComponent.ActiveTransform = element.m_norsavanComponent.ActiveTransform.Multiply(pushNode.transform);
                        
                        break;
                    case (int)NorsavanListType.PopNode:
                        EleInstanceNode popNode = (EleInstanceNode)element.m_objListType[nIndex];
                        try
                        {
                            element.m_norsavanComponent.ActiveTransform = element.m_norsavanComponent.ActiveTransform.Multiply(popNode.transform.Inverse);
                        }

                        catch
                        {

                        }
                        break;
                    case (int)NorsavanListType.MaterialNode:
                        NorsavanMaterialNode materialNode = (NorsavanMaterialNode)element.m_objListType[nIndex];

                        if(materialNode.m_norsavanMaterial != null)
                        {
                            materialNode.m_norsavanMaterial.MaterialExprot();
                        }


                        break;
                    case (int)NorsavanListType.Face:

                        // Pattern materials set by earlier PatternNode entries apply to this face
                        // and to every later face of the element until replaced. A pattern entry
                        // that comes after a face does not reach that face.
                        NorsavanFaceAndPolymesh norsavanFace = (NorsavanFaceAndPolymesh)element.m_objListType[nIndex];

                        //施工图模式绘制元素信息
                        if (fillPatternMaterial != null)
                        {
                            norsavanFace.patterns = new NorsavanFaceAndPolymesh.Patterns();
                            norsavanFace.patterns.m_strFillPatternID = fillPatternMaterial.m_strMaterialID;
                            norsavanFace.patterns.m_FillPatternColor = fillPatternMaterial.m_color;
                        }
                        if (backbroundFillPatternMaterial != null)
                        {
                            if (norsavanFace.patterns == null)
                                norsavanFace.patterns = new NorsavanFaceAndPolymesh.Patterns();
                            norsavanFace.patterns.m_strBackgroundFillPatternID = backbroundFillPatternMaterial.m_strMaterialID;
                            norsavanFace.patterns.m_BackgroundFillPatternColor = backbroundFillPatternMaterial.m_color;
                        }
                        if (lineMaterial != null)
                        {
                            if (norsavanFace.patterns == null)
                                norsavanFace.patterns = new NorsavanFaceAndPolymesh.Patterns();
                            norsavanFace.patterns.m_strLineID = lineMaterial.m_strMaterialID;
                            norsavanFace.patterns.m_LineColor = lineMaterial.m_color;
                        }


                        norsavanFace.m_norsavanGeometry.GeometryExprot(element.m_norsavanComponent.dupTime);


                        break;

                    case (int)NorsavanListType.PatternNode:

                        NorsavanMaterialNode patterns = (NorsavanMaterialNode)element.m_objListType[nIndex];

                        // The material was read in RevitAPIRead, on the calling thread.
                        switch (patterns.materialType)
                        {
                            case NorsavanMaterialNode.MaterialType.FillPattern:

                                fillPatternMaterial = patterns.m_norsavanMaterial;
                                break;
                            case NorsavanMaterialNode.MaterialType.BackbroundFillPattern:

                                backbroundFillPatternMaterial = patterns.m_norsavanMaterial;
                                break;
                            case NorsavanMaterialNode.MaterialType.Line:

                                lineMaterial = patterns.m_norsavanMaterial;
                                break;

                        }
                        if(patterns.m_norsavanMaterial != null)
                        {
                            patterns.m_norsavanMaterial.MaterialExprot();
                        }
                        break;
                }
            }
            // A symbol element only marks its component with m_bOver. A non-symbol element exports
            // its component and hands its nodes to each copy. A copy whose component is already
            // marked m_bOver is exported here; otherwise the copy's m_bSymbol is cleared, so if
            // the copy's own worker reaches this lock later it exports its component itself. The
            // lock makes each check-and-set a single step, so whichever of the two workers arrives
            // second does the export.
            lock(s_LockComponent)
            {
                if (element.m_bSymbol == false)
                {
                    element.m_norsavanComponent.ComponetExprot();

                    if (element.m_listSybolElement != null)
                    {
                        foreach (QuadeZo symbolCopy in element.m_listSybolElement)
                        {
                            if (symbolCopy.m_norsavanComponent == null)
                            {
                                // A copy that has not been read yet has no component, so one is
                                // created here from its id.
                                symbolCopy.m_norsavanComponent = new NorsavanComponent(symbolCopy.m_elementId);
                            }

                            
                            symbolCopy.m_norsavanComponent.SetNodes(element.m_norsavanComponent.GetNodes());

                            if (symbolCopy.m_norsavanComponent.m_bOver)
                            {
                                symbolCopy.m_norsavanComponent.ComponetExprot();
                            }
                            else
                            {
                                symbolCopy.m_bSymbol = false;
                            }
                        }
                    }
                }
                else
                {
                    element.m_norsavanComponent.m_bOver = true;
                }
            }
            if(Interlocked.Decrement(ref s_nExportCount) == 0)
            {
                NorsavanManagerElementGroup.s_waitGroup.Set();
            }
         }

        /// <summary>
        /// Only elements with a material entry, a face entry or the symbol flag are collected. Each
        /// is looked up in the current export document, so linked groups must set that document
        /// first.
        /// </summary>
        public void ForeachElementForTrees()
        {
            foreach (QuadeZo element in m_listElements)
            {
                if (element.m_nListType.Contains((int)NorsavanListType.MaterialNode)
                    || element.m_nListType.Contains((int)NorsavanListType.Face)
                    || element.m_bSymbol)
                {
                    Element revitElement = ExportContext.m_exportDeacon.Doc.GetElement(element.m_elementId);

                 
                    // Grids are also recorded on their own, and every element with a category is
                    // added to the procedure collection under its display id.
                    if (revitElement.Category != null && revitElement.Category.GetHashCode() == (int)BuiltInCategory.OST_Grids)
                    {
                        RevitGridCollect.Instance.Add(revitElement.Id);
                    }

                    if (revitElement.Category != null)
                    {
                        RevitProcedureCollect.Instance.AddElement((BuiltInCategory)revitElement.Category.GetHashCode(), ExportMonitor.GetDisplayId(revitElement.Id, false));
                    }
                    try
                    {
                        // A family instance with sub-components or a parent counts as nested. Its
                        // level and category come from the outermost parent found by GetFullName,
                        // and its name is prefixed with that chain. Other elements go straight to
                        // their own base level.
                        bool isSkip = false;
                        FamilyInstance instance = revitElement as FamilyInstance;
                        if (instance != null)
                        {
                            Element root = instance.SuperComponent;
                            if ((instance.GetSubComponentIds().Count > 0) || (root != null))
                            {
                                isSkip = true;
                            }
                        }
                        if (!isSkip)
                        {
                            //不是父组件，直接进行归属操作
                            ElementId baseLevelIdForElement = RevitLevelCollect.Instance.GetBaseLevelIdForElement(revitElement);
                            if ((baseLevelIdForElement != null) && !RevitLevelCollect.Instance.AddElementToLevel(baseLevelIdForElement, NorsavanComponent.GetCategoryName(revitElement), ExportMonitor.GetDisplayId(revitElement.Id, false), revitElement.Name))
                            {
                                // A failed level assignment, like any other exception in this
                                // block, is only logged with its message. The element is still
                                // added to the MEP collection below.
                                throw new Exception(revitElement.Name);
                            }
                        }
                        else
                        {
                            //是父组件，获得root之后进行归属操作
                            Element elementRoot = revitElement;
                            string fullName = this.GetFullName(revitElement,ref elementRoot);
                            ElementId levelId = RevitLevelCollect.Instance.GetBaseLevelIdForElement(elementRoot);
                            if (levelId != null)
                            {
                                string name = revitElement.Name;
                                if (revitElement is FamilyInstance)
                                {
                                    name = (revitElement as FamilyInstance).Symbol.FamilyName + ":" + name;
                                }
                                string category = NorsavanComponent.GetCategoryName(revitElement);
                                // elementRoot starts as the element itself and is only replaced by
                                // a non-null parent. The category therefore comes from the root,
                                // or from the element when it has sub-components but no parent.
                                if (elementRoot != null)
                                {
                                    category = elementRoot.Category.Name;
                                }
                                name = fullName + name;
                                if (!RevitLevelCollect.Instance.AddElementToLevel(levelId, category, ExportMonitor.GetDisplayId(revitElement.Id, false), name))
                                {
                                    throw new Exception(revitElement.Name);
                                }
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        LogManager.Info("没有获取到楼层信息：", exception.Message);
                    }
                    RevitMEPCollect.Instance.InsertElementId(revitElement.Id);
                }
            }
        }

        /// <summary>
        /// Builds the parent chain from outermost to innermost and returns the outermost parent
        /// through elementRoot. For A nested in B nested in C, it returns C's family:name, C's id,
        /// then B's family:name and B's id, each followed by "\r", and sets elementRoot to C,
        /// because the deepest call assigns last. An element that is not a family instance gives ""
        /// and leaves elementRoot unchanged.
        /// </summary>
        public string GetFullName(Element element,ref Element elementRoot)
        {
            string fullName = "";
            if (element is FamilyInstance)
            {
                Element root = (element as FamilyInstance).SuperComponent;
                if(root != null)
                {
                    elementRoot = root;
                    fullName =  (root as FamilyInstance).Symbol.FamilyName +":"+root.Name + "\r" + root.Id.ToString() + "\r";
                }
                if(root is FamilyInstance)
                {
                    fullName = GetFullName(root,ref elementRoot) + fullName;
                }
            }
            else
            {
                return "";
            }
            return fullName;
        }
    }

    /// <summary>
    /// A face entry: the Revit face, its point, UV and triangle lists, the geometry read from it,
    /// and the pattern ids and colours ExprotElement assigns to it.
    /// </summary>
    public class NorsavanFaceAndPolymesh
    {
        public Face m_face;
        public int m_nIndex;
        public string m_strMaterialID = "";
        public IList<XYZ> m_ListPoints;
        public IList<UV> m_ListUVs;
        public IList<TriangleFaceNode> m_ListFaceNode;
        public Patterns patterns;

        public NorsavanComponent m_norsavanComponent;
        public NorsavanGeometry m_norsavanGeometry;

        public  NorsavanFaceAndPolymesh()
        {
            m_ListPoints = new List<XYZ>();
            m_ListUVs = new List<UV>();
            m_ListFaceNode = new List<TriangleFaceNode>();

        }

        /// <summary>
        /// The finalizer only clears lists and drops references; Dispose is what disposes the face,
        /// component and geometry.
        /// </summary>
        ~NorsavanFaceAndPolymesh()
        {
            m_face = null;
            if (m_ListPoints != null)
                 m_ListPoints.Clear();
            if (m_ListUVs != null)
                 m_ListUVs.Clear();
            if (m_ListFaceNode != null)
                m_ListFaceNode.Clear();

            m_norsavanComponent = null;
            m_norsavanGeometry = null;

        }

        public void Dispose()
        {
            if (m_face != null)
            {
                m_face.Dispose();
                m_face = null;
            }
            if (m_ListPoints != null)
                m_ListPoints.Clear();
            if (m_ListUVs != null)
                m_ListUVs.Clear();
            if (m_ListFaceNode != null)
                m_ListFaceNode.Clear();

            // m_norsavanComponent is the element's component assigned in RevitAPIRead, so
            // disposing one face disposes that component, which the element's other faces also
            // reference.
            if (m_norsavanComponent != null)
            {
                m_norsavanComponent.Dispose();
                m_norsavanComponent = null;
            }

            if (m_norsavanGeometry != null)
            {
                m_norsavanGeometry.Dispose();
                m_norsavanGeometry = null;
            }
        }

        /// <summary>
        /// Pattern ids and colours from the element's latest fill, background fill and line
        /// materials; a slot that was never set keeps an empty id.
        /// </summary>
        public class Patterns
        {
            public string m_strFillPatternID = "";
            public Color m_FillPatternColor;
            public string m_strBackgroundFillPatternID = "";
            public Color m_BackgroundFillPatternColor;
            public string m_strLineID = "";
            public Color m_LineColor;
        }


    }

   
    

    /// <summary>
    /// materialType chooses which pattern slot ExprotElement fills from a PatternNode entry; Normal
    /// matches none of them.
    /// </summary>
    public class NorsavanMaterialNode
    {
        public enum MaterialType
        { 
            Normal,
            FillPattern,
            BackbroundFillPattern,
            Line
        }

        public MaterialType materialType;
        public ElementId MaterialId;
        public double dTransparency;
        public double dCategoryTransparency;
        public Color color;
        public int iGlossiness;

        public NorsavanMaterial m_norsavanMaterial;

        /// <summary>
        /// The finalizer only drops the material reference; Dispose also disposes it.
        /// </summary>
        ~NorsavanMaterialNode()
        {
            m_norsavanMaterial = null;
   
        }


        public void Dispose()
        {
            if (m_norsavanMaterial != null)
            {
                m_norsavanMaterial.Dispose();
                m_norsavanMaterial = null;
            }
        }
    }


    

}
