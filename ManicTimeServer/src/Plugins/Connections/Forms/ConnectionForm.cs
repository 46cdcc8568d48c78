using System.Collections.Generic;

namespace Oblatix.ManicTime.Server.Plugins.Connections.Forms;

/// <summary>A form the web client shows for a plug-in: its fields and where it is posted.</summary>
public record ConnectionForm(string Title, IReadOnlyList<ConnectionFormField> Fields, string PostUrl);

/// <summary>
/// Options is null unless given. Value is untyped.
/// </summary>
public record ConnectionFormField(string Name, string Label, ConnectionFormFieldType Type, object Value, IReadOnlyList<string> Options = null);

public enum ConnectionFormFieldType
{
    Text,
    Password,
    Select,
    Label
}
