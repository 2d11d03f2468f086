/*
 * Defines a plain command record for batched property writes and static helpers that translate
 * type names between UDM naming and system Symbol values through native Client calls. Each helper
 * allocates a typed ClientDataWrapper and passes its handle, with a UTF-8 encoded name, to the
 * native call. It then reads the result back before the using block disposes the wrapper.
 */
namespace Zaltario.UDMAPI
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    public class PropertyCommand
    {
        public string property { get; set; }
        public List<string> args { get; set; }
        public string value { get; set; }
    }

    public static class TypeUtils
    {
        public static Zaltario.UBase.Symbol udm_type_to_system_type(string udmType)
        {
            using (var cdw = new ClientDataWrapper<Zaltario.UBase.Symbol, ZaltarioMarshalling.Zaltario.UBase.Symbol>())
            {
                Client.UDMTypeToSystemType(cdw.GetHandle(), Encoding.UTF8.GetBytes(udmType));
                Zaltario.UBase.Symbol ret;
                // The result is read inside the using block, while the wrapper and its handle are
                // still alive.
                if (cdw.GetData(out ret))
                {
                    return ret;
                }
            }
            // When no data was produced, default(Symbol) is returned instead of an exception, so
            // callers must check for it.
            return default(Zaltario.UBase.Symbol);
        }

        public static string system_type_to_udm_type(Zaltario.UBase.Symbol systemType)
        {
            using (var cdw = new ClientDataWrapper<string, ZaltarioMarshalling.System.String>())
            {
                // Only the symbol's Name is sent, UTF-8 encoded.
                Client.SystemTypeToUDMType(cdw.GetHandle(), Encoding.UTF8.GetBytes(systemType.Name));
                string ret;
                if (cdw.GetData(out ret))
                {
                    return ret;
                }
            }
            // A null return means the native call produced no result.
            return null;
        }

    }
}
