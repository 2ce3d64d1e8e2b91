/*
 * Registers a Revit external application whose startup adds one ribbon panel. The panel holds an
 * export button and, after a separator, a stacked pair of help and about buttons. Each button is
 * bound by class name to a command in this same assembly. Shutdown calls RemoveAppDocEvents and
 * reports success.
 */
using System;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Reflection;

namespace BelroVio
{
    /// <summary>
    /// 插件启动与关闭
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class App : IExternalApplication
    {
        static AddInId m_appId = new AddInId(new Guid("A0FACF2A-6C6E-4694-B8CB-C56633156CE6"));
        /// <summary>
        /// Every PushButtonData gets this path, so Revit loads the command classes from the DLL
        /// that holds this application.
        /// </summary>
        static string ExecutingAssemblyPath = Assembly.GetExecutingAssembly().Location;

        /// <summary>
        /// 插件启动
        /// </summary>
        /// <param name="application"></param>
        /// <returns></returns>
        public Result OnStartup(UIControlledApplication application)
        {
            AddMenu(application); //加载导出模型菜单

            return Result.Succeeded;
        }

        /// <summary>
        /// 关闭程序
        /// </summary>
        /// <param name="application"></param>
        /// <returns></returns>
        public Result OnShutdown(UIControlledApplication application)
        {
            RemoveAppDocEvents();

            return Result.Succeeded;
        }

        /// <summary>
        /// 在revit界面上添加插件导出功能
        /// </summary>
        /// <param name="app"></param>
        private void AddMenu(UIControlledApplication app)
        {
            RibbonPanel curPanel = app.CreateRibbonPanel("BIM WINNER");

            PushButtonData btnData1 = new PushButtonData("Export",
                "导出模型",
                 ExecutingAssemblyPath, "BelroVio.ExportCmd");
            PushButton pushButton1 = curPanel.AddItem(btnData1) as PushButton;
            // Revit asks the class named here whether the button is enabled, so that class must
            // implement IExternalCommandAvailability as well as the command.
            pushButton1.AvailabilityClassName = "BelroVio.ExportCmd";

            curPanel.AddSeparator();

            PushButtonData btnData2 = new PushButtonData("Help",
                "帮助",
                ExecutingAssemblyPath, "BelroVio.ExportHelp");

            PushButtonData btnData3 = new PushButtonData("About",
                "关于",
                ExecutingAssemblyPath, "BelroVio.ExportAbout");

            // AddStackedItems returns the items in argument order, so index 0 is Help and index 1
            // is About, which the casts below rely on.
            var pushButtonGroup = curPanel.AddStackedItems(btnData2, btnData3);

            PushButton pushButton2 = pushButtonGroup[0] as PushButton;
            PushButton pushButton3 = pushButtonGroup[1] as PushButton;

            pushButton2.AvailabilityClassName = "BelroVio.ExportHelp";
            pushButton3.AvailabilityClassName = "BelroVio.ExportAbout";
        }

        private void AddAppDocEvents(ControlledApplication app)
        {

        }
        private void RemoveAppDocEvents()
        {

        }
    }
}
