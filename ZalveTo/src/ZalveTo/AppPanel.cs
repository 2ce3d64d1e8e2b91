/*
 * Adds one ribbon panel named BIM WINNER with four push buttons, a separator between the first two
 * and the last two, each bound to a command class in the executing assembly and given an embedded
 * icon.
 */
using System.Reflection;

using Autodesk.Revit.UI;

namespace ZalveTo
{
    public partial class App
    {
        /// <summary>
        /// 在revit界面上添加插件按钮
        /// </summary>
        private void AddPanelItem(UIControlledApplication application)
        {
            string strPath = Assembly.GetExecutingAssembly().Location;
            RibbonPanel panel = application.CreateRibbonPanel("BIM WINNER");

            AddButton(panel, new PushButtonData("Export", "导出模型", strPath, "ZenmeLix.ExportCmd"), "Export.png");
            AddButton(panel, new PushButtonData("ExportLocal", "本地导出", strPath, "ZenmeLix.ExportLocal"), "ExportLocal.png");
            panel.AddSeparator();
            AddButton(panel, new PushButtonData("Help", "帮助", strPath, "ZenmeLix.ExportHelp"), "Help.png");
            AddButton(panel, new PushButtonData("About", "关于", strPath, "ZenmeLix.ExportAbout"), "About.png");
        }

        private static void AddButton(RibbonPanel panel, PushButtonData data, string imageName)
        {
            data.LargeImage = GetEmbeddedImage(imageName);
            PushButton pushButton = panel.AddItem(data) as PushButton;
            // The command class is also named as the availability class, so Revit asks it whether
            // the button is enabled, and it must implement IExternalCommandAvailability.
            pushButton.AvailabilityClassName = data.ClassName;
        }
    }
}
