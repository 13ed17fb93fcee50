// Stand-in for System.Runtime.InteropServices.RegistrationServices, compiled into RegServiceCalls
// only when not building on Windows (see src/RegServiceCalls.csproj). Mono leaves the real class
// unimplemented (each method throws NotImplementedException), so this one does the work that
// RegService asks of it: it finds a component's COM-creatable classes and writes or deletes their
// COM registration under HKEY_CLASSES_ROOT, which Mono keeps in files. Only the members that
// RegService calls are here. It is no COM class of the component itself, hence ComVisible(false).
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace System.Runtime.InteropServices
{
[ComVisible(false)]
public class RegistrationServices
{
    public Type[] GetRegistrableTypesInAssembly(Assembly assembly)
    {
        if (assembly == null)
            throw new ArgumentNullException("assembly");
        ComVisibleAttribute assemblyVisible = (ComVisibleAttribute)Attribute.GetCustomAttribute(assembly, typeof(ComVisibleAttribute));
        List<Type> types = new List<Type>();
        foreach (Type type in assembly.GetExportedTypes())
        {
            if (!type.IsClass || type.IsAbstract || type.IsGenericType || type.IsImport
                || type.GetConstructor(Type.EmptyTypes) == null)
                continue;
            ComVisibleAttribute visible = (ComVisibleAttribute)Attribute.GetCustomAttribute(type, typeof(ComVisibleAttribute), false)
                ?? assemblyVisible;
            if (visible == null || visible.Value)
                types.Add(type);
        }
        return types.ToArray();
    }

    public bool RegisterAssembly(Assembly assembly, AssemblyRegistrationFlags flags)
    {
        Type[] types = GetRegistrableTypesInAssembly(assembly);
        foreach (Type type in types)
        {
            string progId = ProgIdOf(type), clsid = ClsidOf(type);
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(progId))
            {
                key.SetValue("", type.FullName);
                using (RegistryKey clsidKey = key.CreateSubKey("CLSID"))
                    clsidKey.SetValue("", clsid);
            }
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey("CLSID\\" + clsid))
            {
                key.SetValue("", type.FullName);
                using (RegistryKey server = key.CreateSubKey("InprocServer32"))
                {
                    server.SetValue("", "mscoree.dll");
                    server.SetValue("ThreadingModel", "Both");
                    server.SetValue("Class", type.FullName);
                    server.SetValue("Assembly", assembly.FullName);
                    server.SetValue("RuntimeVersion", assembly.ImageRuntimeVersion);
                    if ((flags & AssemblyRegistrationFlags.SetCodeBase) != 0)
                        server.SetValue("CodeBase", assembly.CodeBase);
                }
                using (RegistryKey progIdKey = key.CreateSubKey("ProgId"))
                    progIdKey.SetValue("", progId);
            }
        }
        return types.Length > 0;
    }

    public bool UnregisterAssembly(Assembly assembly)
    {
        Type[] types = GetRegistrableTypesInAssembly(assembly);
        foreach (Type type in types)
        {
            Registry.ClassesRoot.DeleteSubKeyTree(ProgIdOf(type), false);
            Registry.ClassesRoot.DeleteSubKeyTree("CLSID\\" + ClsidOf(type), false);
        }
        return types.Length > 0;
    }

    private static string ProgIdOf(Type type)
    {
        ProgIdAttribute progId = (ProgIdAttribute)Attribute.GetCustomAttribute(type, typeof(ProgIdAttribute));
        return progId != null ? progId.Value : type.FullName;
    }

    // Mono answers Guid.Empty for a class without [Guid], so such a class gets a GUID made from its
    // full name, and two classes never share a CLSID key.
    private static string ClsidOf(Type type)
    {
        GuidAttribute guid = (GuidAttribute)Attribute.GetCustomAttribute(type, typeof(GuidAttribute));
        Guid clsid;
        if (guid != null)
            clsid = new Guid(guid.Value);
        else
            using (MD5 md5 = MD5.Create())
                clsid = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(type.FullName)));
        return "{" + clsid.ToString().ToUpperInvariant() + "}";
    }
}
}
