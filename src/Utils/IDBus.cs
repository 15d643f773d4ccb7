/*
 * Declares a Tmds.DBus proxy contract for the bus daemon's org.freedesktop.DBus interface, along
 * with typed name-request reply codes and flag bits.
 */
using System.Threading.Tasks;
using Tmds.DBus;

namespace VELLAREN.GTK.Service.Utils;

public enum RequestNameReply : uint
{
    PrimaryOwner = 1,
    InQueue = 2,
    Exists = 3,
    AlreadyExists = 4
}

internal static class NameFlag
{
    /// <summary>
    /// These are bit flags, so combine them with bitwise OR, e.g. 1 | 2 = 3.
    /// </summary>
    public const uint AllowReplacement = 1;
    public const uint ReplaceExisting = 2;
}

[DBusInterface("org.freedesktop.DBus")]
public interface IDBus : IDBusObject
{
    Task<uint> GetConnectionUnixProcessIDAsync(string name);
    Task<RequestNameReply> RequestNameAsync(string name, uint flags);
}
