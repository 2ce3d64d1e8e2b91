/*
 * Turns any sequence into a DataTable by reflection, reading each item's public instance
 * properties in one fixed order for both the columns and the cells.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;

namespace Utils
{
    public static class DataTableExtensions
    {
        /// <summary>
        /// 每个公共属性一列，每个元素一行
        /// </summary>
        public static DataTable ToDataTable<T>(this IEnumerable<T> items)
        {
            DataTable table = new DataTable(typeof(T).Name);
            PropertyInfo[] props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (PropertyInfo p in props)
            {
                // DataTable columns do not accept Nullable<T>, so such a property gets its
                // underlying type, and its nulls become DBNull.
                table.Columns.Add(p.Name, Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType);
            }
            foreach (T item in items)
            {
                object[] values = new object[props.Length];
                for (int i = 0; i < props.Length; i++)
                {
                    values[i] = props[i].GetValue(item, null) ?? DBNull.Value;
                }
                table.Rows.Add(values);
            }
            return table;
        }
    }
}
