/*
 * Starts the plug-in by showing a MainPage and handing it the document and site addresses from the
 * host's init parameters, URL-decoded into MainPage's static properties. Outside a debugger,
 * unhandled exceptions are marked handled and rethrown as a JavaScript Error in the hosting page.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace SLThumbsExtPT
{
    public partial class App : Application
    {
        public App()
        {
            this.Startup += this.Application_Startup;
            this.Exit += this.Application_Exit;
            this.UnhandledException += this.Application_UnhandledException;

            InitializeComponent();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            this.RootVisual = new MainPage();
            // The statics are assigned after MainPage is built, which works because MainPage reads
            // them in its Loaded handler rather than its constructor. A missing DocUrl or webUrl
            // key makes the dictionary indexer throw.
            MainPage.strDocUrl = System.Windows.Browser.HttpUtility.UrlDecode(e.InitParams["DocUrl"]);
            MainPage.strWebUrl = System.Windows.Browser.HttpUtility.UrlDecode(e.InitParams["webUrl"]);
        }

        private void Application_Exit(object sender, EventArgs e)
        {

        }

        // Code to execute if a managed exception is thrown but not handled
        // in managed code.
        // For debugging and general guidance on Windows Error Reporting, see http://go.microsoft.com/fwlink/?LinkID=70974.
        private void Application_UnhandledException(object sender,
                ApplicationUnhandledExceptionEventArgs e)
        {
            if (!System.Diagnostics.Debugger.IsAttached)
            {
                e.Handled = true;
                // Reporting is deferred through the dispatcher so it runs after this handler
                // returns.
                Deployment.Current.Dispatcher.BeginInvoke(
                delegate { ReportErrorToDOM(e); });
            }
        }

        private void ReportErrorToDOM(ApplicationUnhandledExceptionEventArgs e)
        {
            try
            {
                var errorMsg = e.ExceptionObject.Message + e.ExceptionObject.StackTrace;
                // Double quotes become single quotes and CRLF becomes a literal \n so the text can
                // sit inside the double-quoted JavaScript string built below.
                errorMsg = errorMsg.Replace('"', '\'').Replace("\r\n", @"\n");

                System.Windows.Browser.HtmlPage.Window.Eval("throw new Error(\"Unhandled Error in Silverlight Application " + errorMsg + "\");");
            }
            catch (Exception)
            {
            }
        }
    }
}
