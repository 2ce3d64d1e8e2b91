/*
 * Holds one element's export data as two index-aligned lists, an entry type and its node object,
 * which the group code walks in order to read and export the element. It also keeps the element's
 * property, its component and any symbol copies. QuadeZoClear releases all of it, recursing into
 * the copies.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using BralaVo;
using BelroVio;

namespace QuadeZo
{
    public class QuadeZo
    {
        public bool m_bSymbol = false;
        public List<QuadeZo> m_listSybolElement;
        public ElementId m_elementId { get; set; }
        
        /// <summary>
        /// m_nListType[i] is the type of m_objListType[i]. insertType keeps the two lists the same
        /// length, and readers index both with the same i.
        /// </summary>
        public List<int> m_nListType;
        public List<object> m_objListType;

        public NorsavanProperty m_norsavanProperty;
        public NorsavanComponent m_norsavanComponent;

        public void insertType(int nIndex,object obj = null)
        {
            m_nListType.Add(nIndex);
            m_objListType.Add(obj);
        }

        public QuadeZo()
        {
            m_nListType = new List<int>();
            m_objListType = new List<object>();
            
             
        }

        /// <summary>
        /// Clears the copies first, then disposes face, pattern and material node objects by type
        /// before emptying both lists; entries of other types are only dropped.
        /// </summary>
        public void QuadeZoClear()
        {
            if (m_listSybolElement != null)
            {
                foreach (QuadeZo quadeZo in m_listSybolElement)
                {
                    quadeZo.QuadeZoClear();
                }
                m_listSybolElement.Clear();
            }
            m_elementId = null;
            if (m_objListType != null)
            {
                for(int nIndex = 0; nIndex < m_nListType.Count; nIndex++)
                {
                    tryDispose(m_nListType[nIndex],m_objListType[nIndex]);
                }
                
                m_objListType.Clear();
                m_nListType.Clear();
                
            }

            m_norsavanProperty = null;
            m_norsavanComponent = null;
        }

        private void tryDispose(int nType,Object obj)
        {
            switch (nType)
            {
                case (int)NorsavanListType.PatternNode:
                    ((NorsavanMaterialNode)obj).Dispose();
                    break;
                case (int)NorsavanListType.Face:
                    ((NorsavanFaceAndPolymesh)obj).Dispose();
                    break;
                case (int)NorsavanListType.MaterialNode:
                    ((NorsavanMaterialNode)obj).Dispose();
                    break;
                default: 
                    break;

            }
            // This only clears the local parameter; the list slot itself is emptied by
            // QuadeZoClear.
            obj = null;
           

        }

        /// <summary>
        /// Only drops the references: the nodes and Revit faces may already be finalized, so they
        /// are disposed by QuadeZoClear alone, never from the finalizer thread.
        /// </summary>
        ~QuadeZo()
        {
            m_listSybolElement = null;
            m_objListType = null;
            m_norsavanProperty = null;
            m_norsavanComponent = null;
        }
    }

    
   
}
