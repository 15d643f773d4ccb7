/*
 * Helpers that talk to the bus driver at the standard freedesktop name and object path.
 * GetCallerPidAsync opens its own connection to a given bus address and asks the driver for the
 * Unix PID behind a sender's connection name. RequestDBusServiceNameAsync sends a hand-built
 * RequestName call over an existing low-level connection and decodes the single uint in the reply.
 */
using VELLAREN.Core.Logging;
using Tmds.DBus;
using Tmds.DBus.Protocol;
using ObjectPath = Tmds.DBus.ObjectPath;

namespace VELLAREN.GTK.Service.Utils;

public static class DBusUtils
{
    private const string DBusServiceName = "org.freedesktop.DBus";
    private const string DBusServiceObjectPath = "/org/freedesktop/DBus";

    public static async Task<uint> GetCallerPidAsync(string sender, string session)
    {
        // A new connection is opened per call and disposed on return; session is a bus address
        // string, not a name.
        using var client = new Tmds.DBus.Connection(session);
        await client.ConnectAsync();

        var proxy = client.CreateProxy<IDBus>(DBusServiceName, DBusServiceObjectPath);
        var pid = await proxy.GetConnectionUnixProcessIDAsync(sender);

        Log.Verbose($"PID for DBus sender: {sender} is {pid}");
        return pid;
    }

    public static Task<RequestNameReply> RequestDBusServiceNameAsync(string serviceName, Tmds.DBus.Protocol.Connection connection)
    {
        // The local functions capture serviceName and connection; the message is built once,
        // before the call is sent.
        return connection.CallMethodAsync(CreateMessage(), ReadMessage);

        Tmds.DBus.Protocol.MessageBuffer CreateMessage()
        {
            using (var writer = connection.GetMessageWriter())
            {
                // The "su" signature matches the string and the uint written below, in that order.
                writer.WriteMethodCallHeader(
                    destination: DBusServiceName,
                    path: DBusServiceObjectPath,
                    @interface: DBusServiceName,
                    member: "RequestName",
                    signature: "su",
                    flags: Tmds.DBus.Protocol.MessageFlags.None);

                writer.WriteString(serviceName);
                // These flags let another client take the name over later, and take the name from
                // its current owner if that owner allows replacement.
                writer.WriteUInt32(NameFlag.AllowReplacement | NameFlag.ReplaceExisting);
                return writer.CreateMessage();
            }
        }

        RequestNameReply ReadMessage(Tmds.DBus.Protocol.Message message, object? state)
        {
            // The reply body is one uint, cast straight to the enum without any range check.
            var result = (RequestNameReply)message.GetBodyReader().ReadUInt32();
            Log.Debug($"DBus service name: {serviceName} registration result: {result}");
            return result;
        }
    }
}
