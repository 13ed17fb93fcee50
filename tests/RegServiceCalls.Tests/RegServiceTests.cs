/*
 * Each test builds a fresh RegService, selects a component with SetAssembly, SetAssemblyStrongName
 * or FetchFileVersion, and then checks three things: the bool result, the text left in
 * FetchLastError and FetchDetailsText, and AssemblyToProcess. The register test writes real keys
 * under HKEY_CLASSES_ROOT and removes them in a finally block.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using RegServiceCalls;
using Xunit;

// Each test goes through RegService as a COM caller would. Components: the GAC's System.Xml, the
// strong-named xunit.assert copied beside the tests (not in the GAC), and RegServiceCalls.dll itself.
public class RegServiceTests
{
    /// <summary>
    /// Short form is name, version, culture, token separated by bare commas; the empty third field
    /// is the neutral culture.
    /// </summary>
    const string SystemXml = "System.Xml,4.0.0.0,,b77a5c561934e089";
    const string SystemXmlLong = "System.Xml, Version=4.0.0.0, Culture=, PublicKeyToken=b77a5c561934e089";
    const string RegServiceClsid = "CLSID\\{CA99DB0E-851C-39A9-B365-925907259AEB}";
    static readonly string Library = typeof(RegService).Assembly.Location;

    [Fact]
    public void SetAssemblyLoadsAFileAndKeepsItWhenTheNextLoadFails()
    {
        RegService service = new RegService();
        Assert.True(service.SetAssembly(Library));
        Assert.Equal(typeof(RegService).Assembly, service.AssemblyToProcess);

        Assert.False(service.SetAssembly(Path.Combine(Path.GetTempPath(), "no-such-component.dll")));
        Assert.NotEqual("", service.FetchLastError());
        // Details start with the exception's type name followed by the same message that
        // FetchLastError returns.
        Assert.StartsWith("System.IO.FileNotFoundException: " + service.FetchLastError(), service.FetchDetailsText());
        Assert.Equal(typeof(RegService).Assembly, service.AssemblyToProcess);
    }

    [Fact]
    public void SetAssemblyStrongNameParsesTheShortForm()
    {
        RegService service = new RegService();
        Assert.True(service.SetAssemblyStrongName(SystemXml));
        Assert.Equal("System.Xml", service.AssemblyToProcess.GetName().Name);

        // A token one hex digit short fails without recording an error message.
        Assert.False(service.SetAssemblyStrongName("System.Xml,4.0.0.0,,b77a5c561934e08"));
        Assert.Equal("", service.FetchLastError());

        // A non-hex character in the token does record an error, and the details show a
        // FormatException.
        Assert.False(service.SetAssemblyStrongName("System.Xml,4.0.0.0,,x77a5c561934e089"));
        Assert.NotEqual("", service.FetchLastError());
        Assert.StartsWith("System.FormatException", service.FetchDetailsText());
    }

    [Fact]
    public void FetchFileVersionReadsGacAndPrivateComponents()
    {
        RegService service = new RegService();
        string fileVersion;
        bool foundInGAC;
        Assert.True(service.FetchFileVersion(SystemXmlLong, out fileVersion, out foundInGAC));
        Assert.NotEmpty(fileVersion);
        Assert.True(foundInGAC);

        System.Reflection.AssemblyName xunit = typeof(Assert).Assembly.GetName();
        // Turns the token bytes into bare hex, for example bytes 8D 05 give "8D-05" and then
        // "8D05".
        string token = System.BitConverter.ToString(xunit.GetPublicKeyToken()).Replace("-", "");
        Assert.True(service.FetchFileVersion(xunit.Name + ", Version=" + xunit.Version + ", Culture=, PublicKeyToken=" + token,
            out fileVersion, out foundInGAC));
        Assert.Equal(FileVersionInfo.GetVersionInfo(typeof(Assert).Assembly.Location).FileVersion, fileVersion);
        // The xunit.assert copy sits beside the tests and not in the GAC, so it is found with
        // foundInGAC false.
        Assert.False(foundInGAC);

        Assert.False(service.FetchFileVersion(SystemXmlLong.Replace("System.Xml", "No.Such.Component"), out fileVersion, out foundInGAC));
        Assert.Contains("No.Such.Component", service.FetchLastError());
    }

    [Fact]
    public void FetchFileVersionClearsThePreviousCallsError()
    {
        RegService service = new RegService();
        string fileVersion;
        bool foundInGAC;
        Assert.False(service.SetAssembly("/no/such.dll"));
        Assert.True(service.FetchFileVersion(SystemXmlLong, out fileVersion, out foundInGAC));
        // A successful FetchFileVersion must wipe the message and details left by the failed
        // SetAssembly.
        Assert.Equal("", service.FetchLastError());
        Assert.Equal("", service.FetchDetailsText());
    }

    [Fact]
    public void GetAssemblyTypesListsTheComCreatableClasses()
    {
        RegService service = new RegService();
        Assert.True(service.SetAssembly(Library));
        Assert.True(service.GetAssemblyTypes());
        // After a successful GetAssemblyTypes, the last-error text holds one newline-terminated
        // full name per registrable class.
        Assert.Equal("RegServiceCalls.RegService\nRegServiceCalls.MarshalAssemblyAccess\n", service.FetchLastError());
    }

    [Fact]
    public void RegisterAndUnregisterWriteAndRemoveTheClassKeys()
    {
        RegService service = new RegService();
        Assert.True(service.SetAssembly(Library));
        try
        {
            Assert.True(service.RegisterAssembly(true));
            using (RegistryKey server = Registry.ClassesRoot.OpenSubKey(RegServiceClsid + "\\InprocServer32"))
            {
                // With the code-base flag set, the CodeBase value must match the loaded assembly's
                // own CodeBase.
                Assert.Equal(service.AssemblyToProcess.CodeBase, server.GetValue("CodeBase"));
                Assert.Equal("RegServiceCalls.RegService", server.GetValue("Class"));
            }
            Assert.True(service.UnregisterAssembly());
            Assert.Null(Registry.ClassesRoot.OpenSubKey(RegServiceClsid));

            Assert.True(service.RegisterAssembly(false));
            using (RegistryKey server = Registry.ClassesRoot.OpenSubKey(RegServiceClsid + "\\InprocServer32"))
                Assert.Null(server.GetValue("CodeBase"));
        }
        finally
        {
            // Runs even when an assertion fails, so the keys are not left in the registry.
            service.UnregisterAssembly();
        }
    }

    [Fact]
    public void RegisterAssemblyFailsWithoutComponentOrTypes()
    {
        RegService service = new RegService();
        Assert.False(service.RegisterAssembly(false));
        // With no component chosen, the error is the ArgumentNullException message for "assembly".
        Assert.Equal(new System.ArgumentNullException("assembly").Message, service.FetchLastError());

        Assert.True(service.SetAssemblyStrongName(SystemXml));
        Assert.False(service.RegisterAssembly(false));
        // System.Xml loads, but registering it yields false and leaves a single newline as the
        // error text.
        Assert.Equal("\n", service.FetchLastError());
    }
}
