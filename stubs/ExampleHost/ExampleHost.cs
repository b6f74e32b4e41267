// An example host that does Media Center's part in starting the add-in, beside the host
// stand-in: it creates TunerFreeMCE.dll's MyAddIn by name as Media Center does, calls Initialize
// and Launch, and prints the page the add-in went to with the dialogs, message of the day and
// status it raised.
using System;
using System.Collections.Generic;
using Microsoft.MediaCenter.Hosting;
using TunerFreeMCE;

namespace ExampleHost
{
    public static class ExampleHost
    {
        public static void Main(string[] args)
        {
            AddInHost host = AddInHost.Current;
            object addIn = Activator.CreateInstance(Type.GetType("TunerFreeMCE.MyAddIn, TunerFreeMCE", true));
            ((IAddInModule)addIn).Initialize(new Dictionary<string, object>(), new Dictionary<string, object>());
            ((IAddInEntryPoint)addIn).Launch(host);

            PageSession session = PageSession.Last;
            Console.WriteLine("Page: " + session.CurrentPage);
            foreach (string dialog in host.MediaCenterEnvironment.DialogsShown)
            {
                Console.WriteLine("Dialog: " + dialog);
            }
            EnormoList list = (EnormoList)session.CurrentProperties["EnormoList"];
            Console.WriteLine("Message: " + list.MOTDUI.MOTDTitle + ": " + list.MOTDUI.MOTDMessage);
            Console.WriteLine("Status: " + list.CurrentStatus);
            if (list.ShowError)
            {
                Console.WriteLine("Error: " + list.ErrorText);
            }
            ((IAddInModule)addIn).Uninitialize();
        }
    }
}
