/*
 * Account kinds, written to JSON by member name rather than number.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DevDock.Core.Models;

[JsonConverter(typeof(JsonStringEnumConverter<AccountKind>))]
public enum AccountKind
{
    Imap,
    Microsoft365,
    IcsCalendar
}
