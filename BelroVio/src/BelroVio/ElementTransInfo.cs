/*
 * Tracks the transforms in effect while one element's geometry is walked. BeginElement stores a
 * family instance's placement and pushes its inverse. BeginInstance pushes the product of the
 * current top with each nested instance transform, and EndInstance pops it, so ActiveTransform
 * maps instance geometry into the element's own frame. EndElement drops everything before the next
 * element.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;

namespace BelroVio
{
    public class ElementTransInfo
    {
        /// <summary>
        /// 构件变换
        /// </summary>
        private Transform m_elemenTransform;

        /// <summary>
        /// 当前变换栈
        /// </summary>
        private Stack<Transform> m_activeTransform = new Stack<Transform>();

        public ElementTransInfo()
        {
        }

        public Transform ActiveTransform
        {
            get
            {
                // With an empty stack, as for elements that are not family instances, geometry is
                // taken as already being in the element frame.
                if (m_activeTransform.Count > 0)
                {
                    return m_activeTransform.Peek();
                }
                return Transform.Identity;
            }
        }

        public Transform ElementTransform
        {
            get
            {
                return m_elemenTransform ?? Transform.Identity;
            }
        }

        public bool BeginInstance(Transform CurTransform)
        {
            try
            {
                // Example: an element placed by a translation T of (10,0,0) leaves the inverse of
                // T on top; a nested instance with that same T then yields the inverse of T times
                // T, the identity, so its geometry stays local and the element transform is
                // applied once when the element ends.
                m_activeTransform.Push(ActiveTransform.Multiply(CurTransform));
                return true;
            }
            catch (Exception)
            {
                LogManager.Info("ExportLog:Error ExportDeacon->BeginInstance");
                return false;
            }
        }

        public bool EndInstance()
        {
            try
            {
                // A pop on an empty stack is skipped, so an unmatched EndInstance still reports
                // success.
                if (m_activeTransform.Count >= 1)
                {
                    m_activeTransform.Pop();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void BeginElement(Transform CurTransform)
        {
            if (CurTransform != null)
            {
                m_elemenTransform = CurTransform;
                m_activeTransform.Push(CurTransform.Inverse);
            }
        }

        public void EndElement()
        {
            m_elemenTransform = null;
            // Clearing the whole stack, instead of popping once, discards any instance levels left
            // unbalanced.
            m_activeTransform.Clear();
        }
    }
}
