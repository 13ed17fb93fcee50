using System;
using System.IO;
using RegServiceCalls;

// Plays the part of the native COM client: creates RegService and uses it only through IRegService.
// Usage: RegServiceExample ACTION COMPONENT
//   types | register | register-codebase | unregister  COMPONENT is a file path or a short strong name
//   fileversion                                        COMPONENT is a long strong name
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: RegServiceExample types|register|register-codebase|unregister|fileversion COMPONENT");
            return 1;
        }
        IRegService service = new RegService();
        string action = args[0], component = args[1];
        bool ok;

        if (action == "fileversion")
        {
            string fileVersion;
            bool foundInGAC;
            ok = Report("FetchFileVersion", service.FetchFileVersion(component, out fileVersion, out foundInGAC), service);
            Console.WriteLine("file version: " + fileVersion + ", found in GAC: " + foundInGAC);
            return ok ? 0 : 1;
        }

        // A short strong name always holds commas; anything else is taken as a file path.
        if (File.Exists(component) || component.IndexOf(',') < 0)
            ok = Report("SetAssembly", service.SetAssembly(component), service);
        else
            ok = Report("SetAssemblyStrongName", service.SetAssemblyStrongName(component), service);
        if (!ok)
            return 1;

        switch (action)
        {
            case "types": ok = Report("GetAssemblyTypes", service.GetAssemblyTypes(), service); break;
            case "register": ok = Report("RegisterAssembly(false)", service.RegisterAssembly(false), service); break;
            case "register-codebase": ok = Report("RegisterAssembly(true)", service.RegisterAssembly(true), service); break;
            case "unregister": ok = Report("UnregisterAssembly", service.UnregisterAssembly(), service); break;
            default: Console.Error.WriteLine("unknown action: " + action); return 1;
        }
        return ok ? 0 : 1;
    }

    static bool Report(string call, bool result, IRegService service)
    {
        Console.WriteLine(call + ": " + result);
        Console.WriteLine("FetchLastError: " + service.FetchLastError());
        if (!result)
            Console.WriteLine("FetchDetailsText: " + service.FetchDetailsText());
        return result;
    }
}
