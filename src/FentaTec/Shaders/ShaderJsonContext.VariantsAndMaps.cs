#pragma warning disable CS0618
namespace FentaTec.Shaders;

public sealed partial class ShaderJsonContext
    : global::System.Text.Json.Serialization.JsonSerializerContext,
        global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Builds the contract for ShaderUniformField. When TryGetTypeInfoForRuntimeCustomConverter
    /// reports a result for these options, that result is returned as it stands. Otherwise object
    /// metadata is assembled from ShaderUniformFieldPropInit, ShaderUniformFieldCtorParamInit and
    /// ShaderUniformFieldSerializeHandler. In both cases OriginatingResolver is set before
    /// returning.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::FentaTec.Shaders.ShaderUniformField> Create_ShaderUniformField(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A true result skips the whole object-metadata block, so none of the property or
        // constructor tables below take part for that type.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::FentaTec.Shaders.ShaderUniformField>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::FentaTec.Shaders.ShaderUniformField> jsonTypeInfo))
        {
            // ObjectCreator is null, so instances are made only through the four-argument
            // constructor. The constructor's args array is indexed by the Position values in
            // ShaderUniformFieldCtorParamInit, so reordering either side breaks the casts. args[3]
            // is cast to int?, so an absent HlslOffset arrives as null. The property table is
            // built lazily with the options captured here rather than the lambda's own argument.
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::FentaTec.Shaders.ShaderUniformField> objectInfo = new()
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::FentaTec.Shaders.ShaderUniformField((string)args[0], (int)args[1], (int)args[2], (int?)args[3]),
                PropertyMetadataInitializer = _ => ShaderUniformFieldPropInit(options),
                ConstructorParameterMetadataInitializer = ShaderUniformFieldCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::FentaTec.Shaders.ShaderUniformField).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[] { typeof(string), typeof(int), typeof(int), typeof(int?) }, null),
                SerializeHandler = ShaderUniformFieldSerializeHandler,
            };
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::FentaTec.Shaders.ShaderUniformField>(options, objectInfo);
            // A null NumberHandling sets no type-level override, so number handling for this type
            // falls back to whatever the options specify.
            jsonTypeInfo.NumberHandling = null;
        }
        // This is set after both branches, so converter-backed info is also tagged with this
        // context as its source.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Returns property metadata in the fixed order Name, Offset, Size, HlslOffset. This order is
    /// also the order of the array slots filled below. Every setter throws
    /// InvalidOperationException, so values can reach a new object only through the constructor
    /// parameters with matching names.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ShaderUniformFieldPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];
        // Name is a string. After creation it is flagged non-nullable for both reading and
        // writing.
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info0 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::FentaTec.Shaders.ShaderUniformField),
            Converter = null,
            Getter = static obj => ((global::FentaTec.Shaders.ShaderUniformField)obj).Name,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Name",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::FentaTec.Shaders.ShaderUniformField).GetProperty("Name", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        // These flags record that Name is declared non-nullable. The serializer can then enforce
        // this when the options ask it to respect nullable annotations.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> info1 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::FentaTec.Shaders.ShaderUniformField),
            Converter = null,
            Getter = static obj => ((global::FentaTec.Shaders.ShaderUniformField)obj).Offset,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Offset",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::FentaTec.Shaders.ShaderUniformField).GetProperty("Offset", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
        };
        // Offset and Size are int, so no nullability flags are set for them.
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info1);
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> info2 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::FentaTec.Shaders.ShaderUniformField),
            Converter = null,
            Getter = static obj => ((global::FentaTec.Shaders.ShaderUniformField)obj).Size,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Size",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::FentaTec.Shaders.ShaderUniformField).GetProperty("Size", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info2);
        // HlslOffset uses WhenWritingNull, so a field without an HLSL offset leaves the member out
        // of the output instead of writing null.
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?> info3 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::FentaTec.Shaders.ShaderUniformField),
            Converter = null,
            Getter = static obj => ((global::FentaTec.Shaders.ShaderUniformField)obj).HlslOffset,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "HlslOffset",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::FentaTec.Shaders.ShaderUniformField).GetProperty("HlslOffset", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int?), global::System.Array.Empty<global::System.Type>(), null),
        };
        // The fourth slot completes the array. The array length of 4 must match the number of
        // properties assigned here.
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int?>(options, info3);
        return properties;
    }

    /// <summary>
    /// Writes a uniform field straight to the writer without going through property metadata. A
    /// null field becomes a JSON null. Otherwise it writes an object whose member names come from
    /// the PropName_ fields. For example, a field with HlslOffset null yields three members: name,
    /// offset and size. With HlslOffset 16 a fourth member carrying 16 follows.
    /// </summary>
    private void ShaderUniformFieldSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::FentaTec.Shaders.ShaderUniformField? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteString(PropName_name, value.Name);
        writer.WriteNumber(PropName_offset, value.Offset);
        writer.WriteNumber(PropName_size, value.Size);
        {
            // The value is read once into a local, so the HasValue test and the write both see the
            // same value.
            int? __value_HlslOffset = value.HlslOffset;
            // The member is written only when a value is present, which matches the
            // WhenWritingNull rule in the property table. Both paths therefore omit a null offset
            // in the same way.
            if (__value_HlslOffset.HasValue)
            {
                writer.WritePropertyName(PropName_hlslOffset);
                // The nullable integer goes through the NullableInt32 type info rather than
                // WriteNumber. That keeps its formatting under the same contract used elsewhere in
                // this context.
                global::System.Text.Json.JsonSerializer.Serialize<int?>(writer, __value_HlslOffset, NullableInt32);
            }
        }
        writer.WriteEndObject();
    }
    /// <summary>
    /// Constructor parameter table for ShaderUniformField. Names match the property names and
    /// positions 0 to 3 match the args indices in the constructor lambda. Only HlslOffset declares
    /// a default value, and that default is null. JSON without that member can therefore still
    /// construct a field, with HlslOffset set to null. Name, Offset and Size declare no default.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ShaderUniformFieldCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            Name = "Name",
            ParameterType = typeof(string),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Offset",
            ParameterType = typeof(int),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Size",
            ParameterType = typeof(int),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "HlslOffset",
            ParameterType = typeof(int?),
            Position = 3,
            HasDefaultValue = true,
            DefaultValue = null!,
            IsNullable = true,
        },
    };

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::FentaTec.Shaders.ShaderVariantEntry> ShaderVariantEntry
    {
        // On first read this asks Options for the ShaderVariantEntry contract, casts it to the
        // generic form and stores it. Later reads return the stored instance without another
        // lookup.
        get => _ShaderVariantEntry ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::FentaTec.Shaders.ShaderVariantEntry>)Options.GetTypeInfo(typeof(global::FentaTec.Shaders.ShaderVariantEntry));
    }

    /// <summary>
    /// Builds the contract for ShaderVariantEntry in the same way as for uniform fields. It has
    /// three constructor arguments: a name, a string-to-string dictionary of defines, and a
    /// read-only list of ShaderTarget.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::FentaTec.Shaders.ShaderVariantEntry> Create_ShaderVariantEntry(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::FentaTec.Shaders.ShaderVariantEntry>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::FentaTec.Shaders.ShaderVariantEntry> jsonTypeInfo))
        {
            // The args are cast to the interface types the constructor declares. Whatever concrete
            // collection the dictionary and list contracts produce is passed in through those
            // interfaces.
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::FentaTec.Shaders.ShaderVariantEntry> objectInfo = new()
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::FentaTec.Shaders.ShaderVariantEntry((string)args[0], (global::System.Collections.Generic.IReadOnlyDictionary<string, string>)args[1], (global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Shaders.ShaderTarget>)args[2]),
                PropertyMetadataInitializer = _ => ShaderVariantEntryPropInit(options),
                ConstructorParameterMetadataInitializer = ShaderVariantEntryCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::FentaTec.Shaders.ShaderVariantEntry).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[] { typeof(string), typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, string>), typeof(global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Shaders.ShaderTarget>) }, null),
                SerializeHandler = ShaderVariantEntrySerializeHandler,
            };
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::FentaTec.Shaders.ShaderVariantEntry>(options, objectInfo);
            // No type-level number handling override, so the options decide.
            jsonTypeInfo.NumberHandling = null;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Returns metadata for Name, Defines and Targets in that order. All three are reference types
    /// flagged non-nullable for both reading and writing. All setters throw, so values enter only
    /// through the constructor.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ShaderVariantEntryPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info0 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::FentaTec.Shaders.ShaderVariantEntry),
            Converter = null,
            Getter = static obj => ((global::FentaTec.Shaders.ShaderVariantEntry)obj).Name,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Name",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::FentaTec.Shaders.ShaderVariantEntry).GetProperty("Name", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;
        // Defines is typed as the read-only dictionary interface. Its values are therefore read
        // and written through the IReadOnlyDictionaryStringString contract.
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyDictionary<string, string>> info1 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::FentaTec.Shaders.ShaderVariantEntry),
            Converter = null,
            Getter = static obj => ((global::FentaTec.Shaders.ShaderVariantEntry)obj).Defines,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Defines",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::FentaTec.Shaders.ShaderVariantEntry).GetProperty("Defines", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, string>), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, string>>(options, info1);
        // Flagging Defines non-nullable lets the serializer reject a JSON null for it when the
        // options ask for nullable annotations to be respected.
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;
        // Targets is typed as a read-only list of ShaderTarget. Its elements are written through
        // the matching list handler.
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Shaders.ShaderTarget>> info2 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::FentaTec.Shaders.ShaderVariantEntry),
            Converter = null,
            Getter = static obj => ((global::FentaTec.Shaders.ShaderVariantEntry)obj).Targets,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Targets",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::FentaTec.Shaders.ShaderVariantEntry).GetProperty("Targets", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Shaders.ShaderTarget>), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Shaders.ShaderTarget>>(options, info2);
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;
        return properties;
    }

    /// <summary>
    /// Writes a variant entry directly. A null entry becomes a JSON null. Otherwise it writes name,
    /// then defines as a nested object, then targets as a nested value, each under its PropName_
    /// member name. For example, an entry with one define and two targets writes an object with
    /// three members: a name string, a one-member object and the targets value.
    /// </summary>
    private void ShaderVariantEntrySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::FentaTec.Shaders.ShaderVariantEntry? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteString(PropName_name, value.Name);
        writer.WritePropertyName(PropName_defines);
        // Defines goes through the dictionary handler directly. A null Defines therefore writes
        // JSON null there instead of throwing.
        IReadOnlyDictionaryStringStringSerializeHandler(writer, value.Defines);
        writer.WritePropertyName(PropName_targets);
        // Targets uses the list handler for ShaderTarget. The property name is written first, so
        // the handler must write exactly one JSON value.
        IReadOnlyListShaderTargetSerializeHandler(writer, value.Targets);
        writer.WriteEndObject();
    }
    /// <summary>
    /// Constructor parameter table for ShaderVariantEntry. The positions 0, 1 and 2 line up with
    /// args[0], args[1] and args[2] in the constructor lambda. None of the three declares a default
    /// value.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ShaderVariantEntryCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            Name = "Name",
            ParameterType = typeof(string),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Defines",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, string>),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Targets",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Shaders.ShaderTarget>),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
    };

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, string>> IReadOnlyDictionaryStringString
    {
        // On first read this caches the contract for the string-to-string read-only dictionary.
        // Later reads return the stored instance.
        get => _IReadOnlyDictionaryStringString ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, string>));
    }

    /// <summary>
    /// Builds the dictionary contract. The declared type is an interface, so a custom converter is
    /// checked first. Otherwise the contract is built from a creator and a direct serialize
    /// handler.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, string>> Create_IReadOnlyDictionaryStringString(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyDictionary<string, string>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, string>> jsonTypeInfo))
        {
            // ObjectCreator supplies a new Dictionary<string, string>, because an interface cannot
            // be instantiated. Entries read from JSON fill this dictionary, which then serves as
            // the IReadOnlyDictionary value.
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyDictionary<string, string>> collectionInfo = new()
            {
                ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, string>(),
                SerializeHandler = IReadOnlyDictionaryStringStringSerializeHandler,
            };
            // CreateIReadOnlyDictionaryInfo takes the collection type plus the key and value
            // types. Keys and values are therefore both read as strings.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIReadOnlyDictionaryInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, string>, string, string>(options, collectionInfo);
            jsonTypeInfo.NumberHandling = null;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Writes the dictionary as one JSON object, with each entry's key as the member name and its
    /// value as a string. Entries appear in the dictionary's enumeration order. For example, a
    /// dictionary holding the keys A and B with values 1 and 2 writes {"A":"1","B":"2"}. An empty
    /// dictionary writes {}, and a null dictionary writes a JSON null.
    /// </summary>
    private void IReadOnlyDictionaryStringStringSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyDictionary<string, string>? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        // The cast only restates the declared type. Enumeration then runs over the interface.
        global::System.Collections.Generic.IReadOnlyDictionary<string, string> dictValue = (global::System.Collections.Generic.IReadOnlyDictionary<string, string>)value;
        foreach (global::System.Collections.Generic.KeyValuePair<string, string> entry in dictValue)
        {
            // When an entry's value is null, WriteString writes a JSON null for that member
            // instead of a string.
            writer.WriteString(entry.Key, entry.Value);
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Shaders.ShaderBinding>> IReadOnlyListShaderBinding
    {
        // On first read this caches the contract for a read-only list of ShaderBinding. Later
        // reads return the stored instance.
        get => _IReadOnlyListShaderBinding ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Shaders.ShaderBinding>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Shaders.ShaderBinding>));
    }

    /// <summary>
    /// Builds the list contract for ShaderBinding elements. If no custom converter applies, the
    /// contract is made from the serialize handler below.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Shaders.ShaderBinding>> Create_IReadOnlyListShaderBinding(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Shaders.ShaderBinding>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Shaders.ShaderBinding>> jsonTypeInfo))
        {
            // No ObjectCreator is supplied, so nothing here names a concrete list type for
            // reading.
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Shaders.ShaderBinding>> collectionInfo = new()
            {
                ObjectCreator = null,
                SerializeHandler = IReadOnlyListShaderBindingSerializeHandler,
            };
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Shaders.ShaderBinding>, global::FentaTec.Shaders.ShaderBinding>(options, collectionInfo);
            jsonTypeInfo.NumberHandling = null;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Writes the list as a JSON array and hands each element to ShaderBindingSerializeHandler.
    /// Elements keep the list's enumeration order. An empty list writes [] and a null list writes a
    /// JSON null.
    /// </summary>
    private void IReadOnlyListShaderBindingSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Shaders.ShaderBinding>? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        foreach (global::FentaTec.Shaders.ShaderBinding item in value)
        {
            // Each element is written in place. This only yields valid JSON if the element handler
            // writes exactly one value per item.
            ShaderBindingSerializeHandler(writer, item);
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Shaders.ShaderEntryPoint>> IReadOnlyListShaderEntryPoint
    {
        // On first read this caches the contract for a read-only list of ShaderEntryPoint. Later
        // reads return the stored instance.
        get => _IReadOnlyListShaderEntryPoint ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Shaders.ShaderEntryPoint>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Shaders.ShaderEntryPoint>));
    }

    /// <summary>
    /// Builds the list contract for ShaderEntryPoint elements in the same way as the binding list:
    /// the converter check first, then the serialize handler below.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Shaders.ShaderEntryPoint>> Create_IReadOnlyListShaderEntryPoint(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Shaders.ShaderEntryPoint>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Shaders.ShaderEntryPoint>> jsonTypeInfo))
        {
            // No ObjectCreator is supplied for this interface-typed list either.
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Shaders.ShaderEntryPoint>> collectionInfo = new()
            {
                ObjectCreator = null,
                SerializeHandler = IReadOnlyListShaderEntryPointSerializeHandler,
            };
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Shaders.ShaderEntryPoint>, global::FentaTec.Shaders.ShaderEntryPoint>(options, collectionInfo);
            jsonTypeInfo.NumberHandling = null;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Writes entry points as a JSON array, one element per item through
    /// ShaderEntryPointSerializeHandler, in enumeration order. A null list writes a JSON null and
    /// an empty list writes [].
    /// </summary>
    private void IReadOnlyListShaderEntryPointSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Shaders.ShaderEntryPoint>? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        foreach (global::FentaTec.Shaders.ShaderEntryPoint item in value)
        {
            ShaderEntryPointSerializeHandler(writer, item);
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Shaders.ShaderGlslSampler>> IReadOnlyListShaderGlslSampler
    {
        // On first read this caches the contract for a read-only list of ShaderGlslSampler. Later
        // reads return the stored instance.
        get => _IReadOnlyListShaderGlslSampler ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Shaders.ShaderGlslSampler>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Shaders.ShaderGlslSampler>));
    }
}
