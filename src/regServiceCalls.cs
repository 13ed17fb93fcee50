/*
 * Lets COM clients load a .NET assembly, register or unregister its types for COM, list its
 * registrable types and read a strong-named assembly's file version. RegService keeps the loaded
 * assembly in regAssembly, so SetAssembly or SetAssemblyStrongName must succeed before
 * RegisterAssembly, UnregisterAssembly or GetAssemblyTypes act on it. Each public method returns a
 * bool, stores the exception message in regLastError and the full exception text in
 * regDetailsText, and the caller reads them through FetchLastError and FetchDetailsText.
 * FetchFileVersion loads the assembly in a temporary AppDomain through a MarshalAssemblyAccess
 * proxy, then copies its results and errors back before unloading that domain.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Globalization;

namespace RegServiceCalls
{
/// <summary>
/// COM clients bind to this interface by its fixed GUID, so these members are the calls they can
/// make.
/// </summary>
[ComVisible(true), Guid("16810C8C-5E23-4c2f-9523-845560234618")]
public interface IRegService
{
    bool SetAssembly(string name);
    string FetchLastError();
    bool SetAssemblyStrongName(string strongName);
    bool RegisterAssembly(bool bCodeBase);
    bool UnregisterAssembly();
    /// <summary>
    /// Reports the type list through FetchLastError rather than a return value.
    /// </summary>
    bool GetAssemblyTypes();
    string FetchDetailsText();
    /// <summary>
    /// longStrongName must use the "Name, Version=..., Culture=..., PublicKeyToken=..." layout
    /// parsed by MarshalAssemblyAccess.
    /// </summary>
    bool FetchFileVersion(string longStrongName, out string fileVersion, out bool foundInGAC);
}

/// <summary>
/// The fixed GUID keeps the COM class identity stable across rebuilds.
/// </summary>
[ComVisible(true), GuidAttribute("CA99DB0E-851C-39A9-B365-925907259AEB")]
public class RegService : IRegService
{
    [ComVisible(false)]
    internal RegistrationServices regServices;
    /// <summary>
    /// Set only by a successful load; a failed load leaves the previous assembly in place.
    /// </summary>
    internal Assembly regAssembly;
    /// <summary>
    /// Holds either the last error message or, after GetAssemblyTypes, the newline-separated type
    /// list.
    /// </summary>
    internal string regLastError;
    internal string regDetailsText;

    /// <summary>
    /// Starting the strings as empty makes FetchLastError and FetchDetailsText return an empty
    /// string before any other call.
    /// </summary>
    public RegService()
    {
        this.regServices = new RegistrationServices();
        this.regLastError = "";
        this.regDetailsText = "";
        this.regAssembly = null;
    }

    public RegistrationServices RegisterServices
    {
        get
        {
            return (this.regServices);
        }
    }

    public Assembly AssemblyToProcess
    {
        get 
        {
            return (this.regAssembly);
        }
    }

    internal string DetailsText
    {
        get
        {
            return (this.regDetailsText);
        }
    }

    internal string LastError
    {
        get
        {
            return (this.regLastError);
        }
    }

    [ComVisible(true)]
    public bool SetAssembly(string name)
    {
        bool bres = false;
        this.regLastError = "";
        this.regDetailsText = "";
        try
        {
            // LoadFrom takes a file path; if it throws, regAssembly is not reassigned.
            this.regAssembly = Assembly.LoadFrom(name);
            bres = true;
        }
        catch (Exception ex)
        {
            this.regLastError = ex.Message;
            this.regDetailsText = ex.ToString();
        }

        return (bres);
    }

    [ComVisible(true)]
    public string FetchLastError()
    {
        return (LastError);
    }

    [ComVisible(true)]
    public string FetchDetailsText()
    {
        return (DetailsText);
    }

    // handle this by a two-step process to avoid System.Security.Permissions.SecurityPermission from getting loaded
    // in the case where the assembly does not exist
    [ComVisible(true)]
    public bool SetAssemblyStrongName(string strongName)
    {
        bool bres = false;
        this.regLastError = "";
        this.regDetailsText = "";
        AssemblyName resultAssemblyName;

        // When splitStrongName returns false no load is tried; the error fields stay empty if the
        // name simply had too few parts or too short a token.
        if (splitStrongName(strongName, out resultAssemblyName))
        {
            try
            {
                this.regAssembly = Assembly.Load(resultAssemblyName);
                bres = true;
            }
            catch (Exception ex)
            {
                this.regLastError = ex.Message;
                this.regDetailsText = ex.ToString();
            }
        }

        return (bres);
    }

    [ComVisible(false)]
    private bool splitStrongName(string strongName, out AssemblyName filledAssemblyName)
    {
        // A fresh AssemblyName is returned even on failure, so the out value is never left
        // unassigned.
        filledAssemblyName = new AssemblyName();
        bool bres = false;

        try
        {
            char[] splitChars = { ',' };
            string[] splitName = strongName.Split(splitChars, 4);
            if (splitName.Length > 0)
                filledAssemblyName.Name = splitName[0];
            if (splitName.Length > 1)
                filledAssemblyName.Version = new Version(splitName[1]);
            if (splitName.Length > 2)
                filledAssemblyName.CultureInfo = new CultureInfo(splitName[2]);
            if (splitName.Length > 3)
            {
                filledAssemblyName.Flags = AssemblyNameFlags.PublicKey;
                byte[] tokenBytes = new byte[8];
                // At least 16 characters are needed, and only the first 16 are read as eight hex
                // pairs; "0123456789abcdef" gives bytes 0x01, 0x23 and so on up to 0xef.
                if (splitName[3].Length > 15)
                {
                    tokenBytes[0] = Convert.ToByte(splitName[3].Substring(0, 2), 16);
                    tokenBytes[1] = Convert.ToByte(splitName[3].Substring(2, 2), 16);
                    tokenBytes[2] = Convert.ToByte(splitName[3].Substring(4, 2), 16);
                    tokenBytes[3] = Convert.ToByte(splitName[3].Substring(6, 2), 16);
                    tokenBytes[4] = Convert.ToByte(splitName[3].Substring(8, 2), 16);
                    tokenBytes[5] = Convert.ToByte(splitName[3].Substring(10, 2), 16);
                    tokenBytes[6] = Convert.ToByte(splitName[3].Substring(12, 2), 16);
                    tokenBytes[7] = Convert.ToByte(splitName[3].Substring(14, 2), 16);
                    filledAssemblyName.SetPublicKeyToken(tokenBytes);
                    bres = true;
                }
            }
        }
        catch (Exception ex)
        {
            this.regLastError = ex.Message;
            this.regDetailsText = ex.ToString();
        }

        return (bres);
    }

    [ComVisible(true)]
    public bool RegisterAssembly(bool bCodeBase)
    {
        bool bres = false;
        this.regLastError = "";
        this.regDetailsText = "";

        try
        {
            // SetCodeBase also records the assembly's location, so COM can find an assembly that
            // is not in the global assembly cache.
            if (bCodeBase)
            {
                bres = this.RegisterServices.RegisterAssembly(this.AssemblyToProcess, 
                    AssemblyRegistrationFlags.SetCodeBase);
            }
            else
            {
                bres = this.RegisterServices.RegisterAssembly(this.AssemblyToProcess, 
                    AssemblyRegistrationFlags.None);
            }

            // RegisterAssembly returning false is not an exception, so the registrable types are
            // listed in regLastError to show what was found.
            if (!bres)
            {
                Type[] regTypes = this.RegisterServices.GetRegistrableTypesInAssembly(this.AssemblyToProcess);

                // The list starts with a newline and each type name is followed by one, so types
                // A.B and A.C give "\nA.B\nA.C\n".
                this.regLastError += "\n";
                for (int ntypecount = 0; ntypecount < regTypes.Length; ntypecount++)
                {
                    this.regLastError += regTypes[ntypecount];
                    this.regLastError += "\n";
                }
            }
        }
        catch (Exception ex)
        {
            this.regLastError = ex.Message;
            this.regDetailsText = ex.ToString();
        }

        return (bres);
    }

    [ComVisible(true)]
    public bool GetAssemblyTypes()
    {
        // The fields are cleared only after the type query succeeds; an exception overwrites them
        // in the catch instead.
        bool bres = false;
        try
        {
            Type[] regTypes = this.RegisterServices.GetRegistrableTypesInAssembly(this.AssemblyToProcess);
            this.regLastError = "";
            this.regDetailsText = "";
            for (int ntypecount = 0; ntypecount < regTypes.Length; ntypecount++)
            {
                // Each Type is concatenated through ToString, so two types A.B and A.C leave
                // "A.B\nA.C\n" for FetchLastError.
                this.regLastError += regTypes[ntypecount];
                this.regLastError += "\n";
            }
            bres = true;
        }
        catch (Exception ex)
        {
            this.regLastError = ex.Message;
            this.regDetailsText = ex.ToString();
        }

        return (bres);
    }

    [ComVisible(true)]
    public bool UnregisterAssembly()
    {
        bool bres = false;
        this.regLastError = "";
        this.regDetailsText = "";
        try
        {
            // UnregisterAssembly's bool result is passed back unchanged; a missing assembly
            // surfaces as an exception caught below.
            bres = this.RegisterServices.UnregisterAssembly(this.AssemblyToProcess);
        }
        catch (Exception ex)
        {
            this.regLastError = ex.Message;
            this.regDetailsText = ex.ToString();
        }

        return (bres);
    }


    /// <summary>
    /// this uses temporary AppDomain to prevent unloading of assemblies and locking them in
    /// The old System.Diagnostics.FileVersionInfo usage in main AppDomain caused Net* assemblies not to be updatable 
    /// (Could not load file or assembly). 
    /// The reason was that files where loaded and remained locked by the process even after System.Reflection.Assembly objects were 
    /// deleted.
    /// At the end of the processing this temporary AppDomain is unloaded, which should release all the locked assemblies...
    /// </summary>
    [ComVisible(true)]
    public bool FetchFileVersion(string longStrongName, out string fileVersion, out bool foundInGAC)
    {
        bool bres = false;
        fileVersion = "";
        foundInGAC = false;
        this.regLastError = "";
        this.regDetailsText = "";

        try
        {
            AppDomainSetup setup = new AppDomainSetup();
            // The temporary domain resolves assemblies from the same base directory as the current
            // domain.
            setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
            AppDomain tempDomain = AppDomain.CreateDomain("tempDomain", null, setup);
            try
            {
                // Location is a local path, unlike CodeBase, a file URI. This adds the directory of
                // this helper so the temporary domain can resolve MarshalAssemblyAccess.
                tempDomain.AppendPrivatePath(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                // Adds the current domain's private search path, so the temporary domain can
                // resolve the same assemblies the current domain can.
                tempDomain.AppendPrivatePath(AppDomain.CurrentDomain.RelativeSearchPath);
                // The object is created inside tempDomain and, being a MarshalByRefObject, comes
                // back as a proxy, so the assembly load in ReadFileVersion happens in that domain.
                MarshalAssemblyAccess marshalAssembly = (MarshalAssemblyAccess)tempDomain.CreateInstanceAndUnwrap(
                    Assembly.GetExecutingAssembly().FullName, "RegServiceCalls.MarshalAssemblyAccess");
                bres = marshalAssembly.ReadFileVersion(longStrongName, out fileVersion, out foundInGAC);
                // Errors are read through the proxy here because the proxy stops working once
                // tempDomain is unloaded in the finally block.
                if (!bres)
                {
                    this.regLastError = marshalAssembly.LastError;
                    this.regDetailsText = marshalAssembly.DetailsText;
                }
            }
            finally
            {
                // Unloaded even when an exception is thrown above, so no domain stays loaded.
                AppDomain.Unload(tempDomain);
            }
        }
        catch (Exception ex)
        {
            // Catches failures to create the domain or proxy and any exception from Unload itself.
            this.regLastError = ex.Message;
            this.regDetailsText = ex.ToString();
        }

        return (bres);
    }
}

/// <summary>
/// Runs in the temporary AppDomain; its fields hold the loaded assembly and error text between its
/// own calls.
/// </summary>
[ComVisible(true)]
public class MarshalAssemblyAccess : MarshalByRefObject
{
    internal Assembly maaAssembly;
    internal string maaLastError;
    internal string maaDetailsText;

    /// <summary>
    /// The out values are copied back across the domain boundary, so the caller gets plain strings
    /// and a bool, not the Assembly object.
    /// </summary>
    public bool ReadFileVersion(string longStrongName, out string fileVersion, out bool foundInGAC)
    {
        bool bres = false;
        fileVersion = "";
        foundInGAC = false;
        this.maaLastError = "";
        this.maaDetailsText = "";

        if (SetAssemblyLongStrongName(longStrongName))
        {
            try
            {
                // GlobalAssemblyCache reports whether the assembly was loaded from the global
                // assembly cache.
                foundInGAC = this.maaAssembly.GlobalAssemblyCache;
                // The version comes from the file's version resource at Location, which can differ
                // from the assembly version used to load it.
                fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(this.maaAssembly.Location).FileVersion;
                bres = true;
            }
            catch (Exception ex)
            {
                this.maaLastError = ex.Message;
                this.maaDetailsText = ex.ToString();
            }
        }

        return(bres);
    }

    [ComVisible(false)]
    private bool SetAssemblyLongStrongName(string longStrongName)
    {
        bool bres = false;
        AssemblyName resultAssemblyName;

        // Parse failures leave maaAssembly unchanged and make ReadFileVersion return false without
        // touching the file.
        if (splitLongStrongName(longStrongName, out resultAssemblyName))
        {
            try
            {
                this.maaAssembly = Assembly.Load(resultAssemblyName);
                bres = true;
            }
            catch (Exception ex)
            {
                this.maaLastError = ex.Message;
                this.maaDetailsText = ex.ToString();
            }
        }

        return (bres);
    }

    [ComVisible(false)]
    private bool splitLongStrongName(string longStrongName, out AssemblyName filledAssemblyName)
    {
        filledAssemblyName = new AssemblyName();
        bool bres = false;

        try
        {
            char[] splitChars = { ',', '=' };
            string[] splitName = longStrongName.Split(splitChars, 7);
            if (splitName.Length > 0)
                filledAssemblyName.Name = splitName[0];
            // Keys at odd indexes are ignored, so the parts must come in the order name, version,
            // culture, token.
            if (splitName.Length > 2)
                filledAssemblyName.Version = new Version(splitName[2]);
            if (splitName.Length > 4)
                filledAssemblyName.CultureInfo = new CultureInfo(splitName[4]);
            if (splitName.Length > 6)
            {
                filledAssemblyName.Flags = AssemblyNameFlags.PublicKey;
                byte[] tokenBytes = new byte[8];
                // As in splitStrongName, only the first 16 hex characters of the token are read,
                // and a shorter token leaves bres false.
                if (splitName[6].Length > 15)
                {
                    tokenBytes[0] = Convert.ToByte(splitName[6].Substring(0, 2), 16);
                    tokenBytes[1] = Convert.ToByte(splitName[6].Substring(2, 2), 16);
                    tokenBytes[2] = Convert.ToByte(splitName[6].Substring(4, 2), 16);
                    tokenBytes[3] = Convert.ToByte(splitName[6].Substring(6, 2), 16);
                    tokenBytes[4] = Convert.ToByte(splitName[6].Substring(8, 2), 16);
                    tokenBytes[5] = Convert.ToByte(splitName[6].Substring(10, 2), 16);
                    tokenBytes[6] = Convert.ToByte(splitName[6].Substring(12, 2), 16);
                    tokenBytes[7] = Convert.ToByte(splitName[6].Substring(14, 2), 16);
                    filledAssemblyName.SetPublicKeyToken(tokenBytes);
                    bres = true;
                }
            }
        }
        catch (Exception ex)
        {
            this.maaLastError = ex.Message;
            this.maaDetailsText = ex.ToString();
        }

        return (bres);
    }

    public string LastError
    {
        get
        {
            return (this.maaLastError);
        }
    }

    public string DetailsText
    {
        get
        {
            return (this.maaDetailsText);
        }
    }

}

}
