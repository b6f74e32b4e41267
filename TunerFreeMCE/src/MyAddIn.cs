using System;
using System.Collections.Generic;

using Microsoft.MediaCenter.Hosting;

using TunerFreeMCECore;




// You can change this name if you want.
namespace TunerFreeMCE
{
    // This is the class that MCE looks for
    // when it creates our Add-In.  It must:
    //   1. be in the namespace that is the same
    //      as your AssemblyName in the project
    //      settings,
    //   2. implement the Microsoft.MediaCenter.Hosting.IAddInModule
    //      interface, and
    //   3. be public.

    public sealed class MyAddIn : IAddInModule, IAddInEntryPoint
    {

    #region IAddInModule Members

    public void Initialize(
    Dictionary<string, object> appInfo,
    Dictionary<string, object> entryPointInfo)
    {
    }

    public void Uninitialize()
    {
        // We don't need to do anything here.  You could release
        // any resources your class might be holding onto.
    }

    #endregion IAddInModule Members

        private TunerFreeAddInPageSession s_session;

    #region IAddInEntryPoint Members

    void IAddInEntryPoint.Launch(AddInHost host)
    {
        // Launching again reuses the running instance.
        host.ApplicationContext.SingleInstance = true;
        s_session = new TunerFreeAddInPageSession();
        EnormoList e = new EnormoList(s_session);

        IDictionary<string, object> dict = new Dictionary<string, object>();

        dict.Add("EnormoList", e);

        // A cacheInterval of zero marks the first run, and the nonzero value saved below keeps
        // later launches out of this branch.
        if (e.prefs.cacheInterval == 0)
        {
            e.MOTDUI.firstRun();
            // 4.32e7 milliseconds is the twelve-hour refresh: 12 × 3,600 × 1,000 = 43,200,000.
            e.prefs.cacheInterval = 4.32e7;
            // Saved before the download, so if updatePrograms throws, the next launch still skips
            // first-run setup.
            e.prefs.savePreferences();
            e.prefsUI.GetFrequency.ChosenIndex = 4;
            e.updatePrograms();
            s_session.GoToPage("resx://TunerFreeMCE/TunerFreeMCE.Resources/FirstRun", null, dict);
        }
        else
        {
            bool pluginsFound = e.prefsUI.loadPlugins();

            if (pluginsFound)
            {
                s_session.GoToPageWithoutHistory("resx://TunerFreeMCE/TunerFreeMCE.Resources/MOTDPluginsUI", null, dict);
            }
            else if (e.prefs.isLicensed() && e.prefs.skipMessages.Equals("1"))
            {
                s_session.GoToPage("resx://TunerFreeMCE/TunerFreeMCE.Resources/ChannelList", null, dict);
            }
            else
            {
                s_session.GoToPageWithoutHistory("resx://TunerFreeMCE/TunerFreeMCE.Resources/MessagesPage", null, dict);
            }
        }
    }
    #endregion IAddInEntryPoint Members
    }

    public class TunerFreeAddInPageSession : HistoryOrientedPageSession
    {
        /// <summary>
        /// Loads the page without recording it in history, so Back does not return to it.
        /// </summary>
        public void GoToPageWithoutHistory(string source, IDictionary<string, object> sourceData, IDictionary<string, object> uiProperties)
        {
            this.LoadPage(source, sourceData, uiProperties);
        }
    }

}
