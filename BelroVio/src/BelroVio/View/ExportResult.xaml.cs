/*
 * Fills a result panel for one exported view from the counts passed in, and switches the status
 * text and its background to red tones when the export failed. The model key row is shown only
 * when a non-empty key is passed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BelroVio.View
{
    public partial class ExportResult : UserControl
    {
        public ExportResult(string viewName, bool isExportFinished, string triNum, string eleSum, string eleExport, 
            int eleWithoutGeo, int eleDontExport, int eleUnreadable, string rvtLink, string cadLink, string eleIdSame, string modelKeyStr="")
        {
            InitializeComponent();
            text1.Text = viewName;
            if (isExportFinished)
            {
                text2.Text = "导出成功";
            }
            else
            {
                text2.Text = "导出失败";
                // 修改颜色
                BrushConverter bc = new BrushConverter();
                text2.Foreground = (Brush)bc.ConvertFrom("#FFF65555");
                blockWithColor.Background = (Brush)bc.ConvertFrom("#FFFEF2F2");
            }
            
            text3.Text = triNum;
            // The parentheses make eleDontExport + eleUnreadable an integer sum. With 15 and 5 the
            // text reads 20; without them, string concatenation would produce "155".
            text4.Text = "共处理" + eleSum + "个实体，其中导出实体" + eleExport + "个（包含" + eleWithoutGeo + "个没有几何数据的实体），" + 
                "未导出实体" + (eleDontExport + eleUnreadable) + "个";
            if (eleUnreadable!= 0)
            {
                // The note on unreadable entities is appended only when there are any, before the
                // closing full stop is added.
                text4.Text += "（包含" + eleUnreadable + "个无法读取的实体）";
            }
            text4.Text += "。";
            text5.Text = "处理RVT链接文件 " + rvtLink + " 个,CAD链接文件 " + cadLink + " 个。";
            text6.Text = "发现Id重复的实体 " + eleIdSame + " 个。";
            // When modelKeyStr is left at its default, the panel keeps its visibility from the
            // XAML.
            if (modelKeyStr != "")
            {
                modelKeyStackPanel.Visibility = Visibility.Visible;
                modelKey.Text = modelKeyStr;
            }
            

        }
        


    }
}
