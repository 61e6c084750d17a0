/*
 * Turns an ExecMacro into indented JSON bytes and back: one object holds the schema number, name
 * and parameters, with ExecLayerJson's fields for the body beside them, so Read hands that same
 * root to ExecLayerJson.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace FentaTec.Editor.Core.Graphs.Exec;

/// <summary>The file form of a macro: its layer, and the parameters its <c>MacroCall</c> nodes bind.</summary>
public static class ExecMacroJson
{
    /// <summary>
    /// Read refuses any file whose schema differs from this, so changing it makes earlier files
    /// unreadable.
    /// </summary>
    private const int Schema = 1;

    public static byte[] Write(ExecMacro macro)
    {
        ArgumentNullException.ThrowIfNull(macro);
        ArrayBufferWriter<byte> buffer = new ArrayBufferWriter<byte>();
        using (Utf8JsonWriter writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("schema", Schema);
            writer.WriteString("name", macro.Name);
            writer.WriteStartArray("parameters");
            foreach (string parameter in macro.Parameters) writer.WriteStringValue(parameter);
            writer.WriteEndArray();
            ExecLayerJson.Write(writer, macro.Body);
            writer.WriteEndObject();
        }
        // The writer is disposed by now, which flushes its output into the buffer; copying sooner
        // could miss bytes.
        return buffer.WrittenSpan.ToArray();
    }

    public static ExecMacro Read(ReadOnlySpan<byte> bytes)
    {
        using JsonDocument document = JsonDocument.Parse(bytes.ToArray());
        JsonElement root = document.RootElement;
        // A missing schema gives InvalidDataException; a non-numeric one throws from GetInt32
        // instead.
        if (!root.TryGetProperty("schema", out JsonElement schema) || schema.GetInt32() != Schema)
            throw new InvalidDataException("Not a macro of a schema this editor reads.");
        ExecLayer body = new ExecLayer();
        ExecLayerJson.Read(root, body);
        string name = root.GetProperty("name").GetString() ?? string.Empty;
        // Null entries become empty strings, keeping the count and order as written.
        IReadOnlyList<string> parameters = [.. root.GetProperty("parameters").EnumerateArray().Select(p => p.GetString() ?? string.Empty)];
        return new ExecMacro(name, parameters, body);
    }
}
