/*
 * Supplies System.Text.Json metadata for the shader reflection and manifest model: read-only lists
 * of shader records and ints, plus int, nullable int, string and uint values. The explicit
 * IJsonTypeInfoResolver.GetTypeInfo matches a requested type against a fixed chain and calls the
 * matching Create_ method. The public properties cache that metadata on first access by asking
 * Options for it. Each Create_ method first looks in the options' Converters for a converter that
 * claims the type, and only builds its own metadata when none does. The list serialize handlers
 * write a JSON array, hand each element to a per-element handler, and write null for a null list.
 */
namespace FentaTec.Shaders;

[System.Text.Json.Serialization.JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, UseStringEnumConverter = true)]
[System.Text.Json.Serialization.JsonSerializable(typeof(ShaderReflection))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ShaderManifest))]
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
public sealed partial class ShaderJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Builds metadata for IReadOnlyList&lt;ShaderGlslSampler&gt;. The same pattern repeats for
    /// every list type below, so a change to one list usually belongs in all of them.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<ShaderGlslSampler>> Create_IReadOnlyListShaderGlslSampler(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A converter registered at runtime that accepts this list type overrides everything
        // below. The metadata then wraps that converter and the handler here is never attached.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<ShaderGlslSampler>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<ShaderGlslSampler>> jsonTypeInfo))
        {
            // Only a SerializeHandler is given and ObjectCreator stays null. This metadata
            // therefore supplies no factory of its own for making a new list instance.
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<ShaderGlslSampler>> collectionInfo = new()
            {
                ObjectCreator = null,
                SerializeHandler = IReadOnlyListShaderGlslSamplerSerializeHandler
            };

            // Declares the list as an enumerable of ShaderGlslSampler. Element metadata is then
            // resolved through the same options, which means through this context.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<ShaderGlslSampler>, ShaderGlslSampler>(options, collectionInfo);
            // Null leaves number handling unset for this type, so whatever NumberHandling the
            // options carry applies instead.
            jsonTypeInfo.NumberHandling = null;
        }
        // Set on both branches, including when a runtime converter won, so every returned metadata
        // object names this context as its source.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Writes the list straight to the writer: null becomes the JSON null token, an empty list
    /// becomes [], and two samplers become an array of two objects in list order.
    /// </summary>
    private void IReadOnlyListShaderGlslSamplerSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<ShaderGlslSampler>? value)
    {
        if (value == null)
        {
            // Return right after writing null. Otherwise a start-array token would follow the null
            // and the JSON would be malformed.
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        foreach (ShaderGlslSampler item in value)
        {
            // Each element goes through the sampler's own handler, defined elsewhere in this
            // class, which writes one JSON value per item.
            ShaderGlslSamplerSerializeHandler(writer, item);
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Lazily cached metadata. The first read asks Options for the type, which reaches the resolver
    /// chain and Create_IReadOnlyListShaderModuleEntry. The result is stored with ??=, so later
    /// reads return the same instance.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<ShaderModuleEntry>> IReadOnlyListShaderModuleEntry
    {
        // The cast matches the type passed to GetTypeInfo. If Options returned metadata for a
        // different type, the cast would throw here.
        get => _IReadOnlyListShaderModuleEntry ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<ShaderModuleEntry>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<ShaderModuleEntry>));
    }

    /// <summary>
    /// Same construction as the sampler list, for ShaderModuleEntry elements. Only the element type
    /// and the attached handler differ.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<ShaderModuleEntry>> Create_IReadOnlyListShaderModuleEntry(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A converter registered in the options for IReadOnlyList<ShaderModuleEntry> replaces the
        // enumerable metadata built below.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<ShaderModuleEntry>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<ShaderModuleEntry>> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<ShaderModuleEntry>> collectionInfo = new()
            {
                ObjectCreator = null,
                SerializeHandler = IReadOnlyListShaderModuleEntrySerializeHandler
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<ShaderModuleEntry>, ShaderModuleEntry>(options, collectionInfo);
            jsonTypeInfo.NumberHandling = null;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Null list becomes the JSON null token. Otherwise each entry goes through
    /// ShaderModuleEntrySerializeHandler in iteration order, wrapped in one array.
    /// </summary>
    private void IReadOnlyListShaderModuleEntrySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<ShaderModuleEntry>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        foreach (ShaderModuleEntry item in value)
        {
            ShaderModuleEntrySerializeHandler(writer, item);
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Cached metadata for the specialization constant list, filled on first read through
    /// Options.GetTypeInfo.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<ShaderSpecializationConstant>> IReadOnlyListShaderSpecializationConstant
    {
        get => _IReadOnlyListShaderSpecializationConstant ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<ShaderSpecializationConstant>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<ShaderSpecializationConstant>));
    }

    /// <summary>
    /// Enumerable metadata for IReadOnlyList&lt;ShaderSpecializationConstant&gt;, unless a runtime
    /// converter claims that exact list type.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<ShaderSpecializationConstant>> Create_IReadOnlyListShaderSpecializationConstant(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<ShaderSpecializationConstant>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<ShaderSpecializationConstant>> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<ShaderSpecializationConstant>> collectionInfo = new()
            {
                ObjectCreator = null,
                SerializeHandler = IReadOnlyListShaderSpecializationConstantSerializeHandler
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<ShaderSpecializationConstant>, ShaderSpecializationConstant>(options, collectionInfo);
            jsonTypeInfo.NumberHandling = null;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// An empty list gives [], and null gives the null token. Each constant is written by its own
    /// element handler.
    /// </summary>
    private void IReadOnlyListShaderSpecializationConstantSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<ShaderSpecializationConstant>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        foreach (ShaderSpecializationConstant item in value)
        {
            ShaderSpecializationConstantSerializeHandler(writer, item);
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Cached metadata for the target list, filled on first read through Options.GetTypeInfo.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<ShaderTarget>> IReadOnlyListShaderTarget
    {
        get => _IReadOnlyListShaderTarget ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<ShaderTarget>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<ShaderTarget>));
    }

    /// <summary>
    /// Same list construction for ShaderTarget elements. The handler attached below writes its
    /// elements differently from the other lists.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<ShaderTarget>> Create_IReadOnlyListShaderTarget(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<ShaderTarget>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<ShaderTarget>> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<ShaderTarget>> collectionInfo = new()
            {
                ObjectCreator = null,
                SerializeHandler = IReadOnlyListShaderTargetSerializeHandler
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<ShaderTarget>, ShaderTarget>(options, collectionInfo);
            jsonTypeInfo.NumberHandling = null;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Array writer for targets. Unlike the other record lists, it has no direct per-element
    /// handler call.
    /// </summary>
    private void IReadOnlyListShaderTargetSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<ShaderTarget>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        foreach (ShaderTarget item in value)
        {
            // Each target is serialized through JsonSerializer with this context's ShaderTarget
            // metadata. Whatever converter that metadata carries, including one from the options,
            // decides how each element looks.
            global::System.Text.Json.JsonSerializer.Serialize(writer, item, this.ShaderTarget);
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Cached metadata for the uniform field list, filled on first read through
    /// Options.GetTypeInfo.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<ShaderUniformField>> IReadOnlyListShaderUniformField
    {
        get => _IReadOnlyListShaderUniformField ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<ShaderUniformField>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<ShaderUniformField>));
    }

    /// <summary>
    /// Enumerable metadata for IReadOnlyList&lt;ShaderUniformField&gt;, replaced by a runtime
    /// converter when one accepts the list type.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<ShaderUniformField>> Create_IReadOnlyListShaderUniformField(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<ShaderUniformField>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<ShaderUniformField>> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<ShaderUniformField>> collectionInfo = new()
            {
                ObjectCreator = null,
                SerializeHandler = IReadOnlyListShaderUniformFieldSerializeHandler
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<ShaderUniformField>, ShaderUniformField>(options, collectionInfo);
            jsonTypeInfo.NumberHandling = null;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Writes uniform fields as one JSON array in list order, or the null token for a null list.
    /// </summary>
    private void IReadOnlyListShaderUniformFieldSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<ShaderUniformField>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        foreach (ShaderUniformField item in value)
        {
            ShaderUniformFieldSerializeHandler(writer, item);
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Cached metadata for the variant entry list, filled on first read through
    /// Options.GetTypeInfo.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<ShaderVariantEntry>> IReadOnlyListShaderVariantEntry
    {
        get => _IReadOnlyListShaderVariantEntry ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<ShaderVariantEntry>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<ShaderVariantEntry>));
    }

    /// <summary>
    /// Enumerable metadata for IReadOnlyList&lt;ShaderVariantEntry&gt;, built the same way as the
    /// other record lists.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<ShaderVariantEntry>> Create_IReadOnlyListShaderVariantEntry(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<ShaderVariantEntry>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<ShaderVariantEntry>> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<ShaderVariantEntry>> collectionInfo = new()
            {
                ObjectCreator = null,
                SerializeHandler = IReadOnlyListShaderVariantEntrySerializeHandler
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<ShaderVariantEntry>, ShaderVariantEntry>(options, collectionInfo);
            jsonTypeInfo.NumberHandling = null;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Writes each variant entry through its element handler inside one array; null gives the null
    /// token.
    /// </summary>
    private void IReadOnlyListShaderVariantEntrySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<ShaderVariantEntry>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        foreach (ShaderVariantEntry item in value)
        {
            ShaderVariantEntrySerializeHandler(writer, item);
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Cached metadata for a read-only list of ints, filled on first read through
    /// Options.GetTypeInfo.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<int>> IReadOnlyListInt32
    {
        get => _IReadOnlyListInt32 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<int>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<int>));
    }

    /// <summary>
    /// Enumerable metadata for IReadOnlyList&lt;int&gt;. A runtime converter for int alone does not
    /// match here, because the check is made against the list type.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<int>> Create_IReadOnlyListInt32(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<int>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<int>> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<int>> collectionInfo = new()
            {
                ObjectCreator = null,
                SerializeHandler = IReadOnlyListInt32SerializeHandler
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<int>, int>(options, collectionInfo);
            jsonTypeInfo.NumberHandling = null;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Writes ints directly, for example a list holding 3, 0 and 7 becomes [3,0,7]. A null list
    /// gives the null token.
    /// </summary>
    private void IReadOnlyListInt32SerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<int>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        foreach (int item in value)
        {
            // Each element is written as a raw number token by the writer, not through the Int32
            // metadata below.
            writer.WriteNumberValue(item);
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Cached metadata for int, filled on first read through Options.GetTypeInfo.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Int32
    {
        get => _Int32 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int));
    }

    /// <summary>
    /// Value metadata for int. It uses the library's Int32Converter unless the options hold a
    /// converter that accepts int.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Create_Int32(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> jsonTypeInfo))
        {
            // Plain value types get value metadata from a single converter and have no properties
            // or elements.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int32Converter);
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Cached metadata for int?, filled on first read through Options.GetTypeInfo.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> NullableInt32
    {
        get => _NullableInt32 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?>)Options.GetTypeInfo(typeof(int?));
    }

    /// <summary>
    /// Metadata for nullable int. It is built on whatever int converter the options resolve, so a
    /// custom int converter also shapes int? values.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> Create_NullableInt32(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<int?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> jsonTypeInfo))
        {
            // The nullable converter wraps the int converter. A JSON null maps to a null int?, and
            // any other value is read and written by the int converter.
            global::System.Text.Json.Serialization.JsonConverter<int?> converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<int>(options);
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int?>(options, converter);
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Cached metadata for string, filled on first read through Options.GetTypeInfo.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> String
    {
        get => _String ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));
    }

    /// <summary>
    /// Value metadata for string using the library's StringConverter, unless a runtime converter
    /// accepts string.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> Create_String(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> jsonTypeInfo))
        {
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<string>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.StringConverter);
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Cached metadata for uint, filled on first read through Options.GetTypeInfo.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint> UInt32
    {
        get => _UInt32 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint>)Options.GetTypeInfo(typeof(uint));
    }

    /// <summary>
    /// Value metadata for uint using the library's UInt32Converter, unless a runtime converter
    /// accepts uint.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint> Create_UInt32(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<uint>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint> jsonTypeInfo))
        {
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<uint>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.UInt32Converter);
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Reports s_defaultOptions as the options this context's metadata was built against. The
    /// serializer compares these with the runtime options when deciding whether the direct
    /// serialize handlers can be used.
    /// </summary>
    protected override global::System.Text.Json.JsonSerializerOptions GeneratedSerializerOptions { get; } = s_defaultOptions;
    /// <summary>Initializes a new instance of the <see cref="ShaderJsonContext"/> class.</summary>
    public ShaderJsonContext() : base(null)
    {
    }

    /// <summary>Initializes a new instance of the <see cref="ShaderJsonContext"/> class with a given configuration.</summary>
    /// <param name="options">The runtime options to be used by the serializer.</param>
    public ShaderJsonContext(global::System.Text.Json.JsonSerializerOptions? options) : base(options)
    {
    }
    /// <summary>
    /// Returns true only when the options hold a converter for TJsonMetadataType. The metadata then
    /// wraps that converter as a plain value, and every Create_ method skips its own construction.
    /// On false the out value is null and must not be used.
    /// </summary>
    private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(global::System.Text.Json.JsonSerializerOptions options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
    {
        // The search uses the exact closed type. For IReadOnlyList<int>, a converter must accept
        // the list type itself, not just int.
        global::System.Text.Json.Serialization.JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
        if (converter != null)
        {
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
            return true;
        }

        jsonTypeInfo = null;
        return false;
    }

    /// <summary>
    /// Scans options.Converters in list order and returns the first converter whose CanConvert
    /// accepts the type. For example, if both the first and the second converter accept int, the
    /// first one is used. Returns null when none match.
    /// </summary>
    private static global::System.Text.Json.Serialization.JsonConverter? GetRuntimeConverterForType(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
    {
        for (int i = 0; i < options.Converters.Count; i++)
        {
            global::System.Text.Json.Serialization.JsonConverter? converter = options.Converters[i];
            // The null-conditional call skips null entries in the converter list instead of
            // throwing on them.
            if (converter?.CanConvert(type) == true)
            {
                // CanConvert was just checked, so validation is turned off to avoid calling it
                // twice.
                return ExpandConverter(type, converter, options, validateCanConvert: false);
            }
        }

        return null;
    }

    /// <summary>
    /// Turns a converter into one usable for the given type. An ordinary converter is returned as
    /// is. A factory is asked to produce the concrete converter. Validation is on by default for
    /// callers that have not already checked CanConvert.
    /// </summary>
    private static global::System.Text.Json.Serialization.JsonConverter ExpandConverter(global::System.Type type, global::System.Text.Json.Serialization.JsonConverter converter, global::System.Text.Json.JsonSerializerOptions options, bool validateCanConvert = true)
    {
        if (validateCanConvert && !converter.CanConvert(type))
        {
            // Rejects a converter that does not accept the type before any factory work is done.
            throw new global::System.InvalidOperationException(string.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
        }

        if (converter is global::System.Text.Json.Serialization.JsonConverterFactory factory)
        {
            // The null-forgiving operator only silences the compiler's nullable warning. A null
            // result is still caught on the next line.
            converter = factory.CreateConverter(type, options)!;
            // A factory must produce a concrete converter. A null result, or a factory returning
            // another factory, stops with an InvalidOperationException instead of nesting further.
            if (converter is null || converter is global::System.Text.Json.Serialization.JsonConverterFactory)
            {
                throw new global::System.InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
            }
        }

        return converter;
    }
    /// <inheritdoc/>
    public override global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? GetTypeInfo(global::System.Type type)
    {
        // Uses TryGetTypeInfo, so a type this context cannot describe yields null instead of an
        // exception.
        Options.TryGetTypeInfo(type, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? typeInfo);
        return typeInfo;
    }

    /// <summary>
    /// Resolver entry point that Options calls. It compares the requested type for exact equality
    /// against each known type and calls the matching Create_ method. A derived or related type,
    /// such as List&lt;int&gt; when only IReadOnlyList&lt;int&gt; is listed, matches nothing and
    /// gets null.
    /// </summary>
    global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver.GetTypeInfo(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
    {
        if (type == typeof(bool))
        {
            // Each branch builds fresh metadata with the options passed in, not with this
            // context's own Options. Caching is left to Options and to the properties.
            return Create_Boolean(options);
        }

        if (type == typeof(ShaderBinding))
        {
            return Create_ShaderBinding(options);
        }

        if (type == typeof(ShaderBindingKind))
        {
            return Create_ShaderBindingKind(options);
        }

        if (type == typeof(ShaderEntryPoint))
        {
            return Create_ShaderEntryPoint(options);
        }

        if (type == typeof(ShaderGlslSampler))
        {
            return Create_ShaderGlslSampler(options);
        }

        if (type == typeof(ShaderHlslClass))
        {
            return Create_ShaderHlslClass(options);
        }

        if (type == typeof(ShaderHlslRegister))
        {
            return Create_ShaderHlslRegister(options);
        }

        // ShaderManifest is one of the two types named in the JsonSerializable attributes on this
        // class.
        if (type == typeof(ShaderManifest))
        {
            return Create_ShaderManifest(options);
        }

        if (type == typeof(ShaderModuleEntry))
        {
            return Create_ShaderModuleEntry(options);
        }

        if (type == typeof(ShaderModuleId))
        {
            return Create_ShaderModuleId(options);
        }

        if (type == typeof(ShaderPushBlock))
        {
            return Create_ShaderPushBlock(options);
        }

        // ShaderReflection is the other type named in the JsonSerializable attributes.
        if (type == typeof(ShaderReflection))
        {
            return Create_ShaderReflection(options);
        }

        if (type == typeof(ShaderSampleType))
        {
            return Create_ShaderSampleType(options);
        }

        if (type == typeof(ShaderSpecializationConstant))
        {
            return Create_ShaderSpecializationConstant(options);
        }

        if (type == typeof(ShaderStage))
        {
            return Create_ShaderStage(options);
        }

        if (type == typeof(ShaderStorageAccess))
        {
            return Create_ShaderStorageAccess(options);
        }

        if (type == typeof(ShaderStorageFormat))
        {
            return Create_ShaderStorageFormat(options);
        }

        if (type == typeof(ShaderTarget))
        {
            return Create_ShaderTarget(options);
        }

        if (type == typeof(ShaderUniformBlock))
        {
            return Create_ShaderUniformBlock(options);
        }

        if (type == typeof(ShaderUniformField))
        {
            return Create_ShaderUniformField(options);
        }

        if (type == typeof(ShaderVariantEntry))
        {
            return Create_ShaderVariantEntry(options);
        }

        // The only dictionary shape handled is IReadOnlyDictionary<string, string>. Any other key
        // or value type falls through to null.
        if (type == typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, string>))
        {
            return Create_IReadOnlyDictionaryStringString(options);
        }

        // The list branches below cover exactly the read-only list types with a Create_ method.
        // Each must stay in step with its matching Create_ method and serialize handler.
        if (type == typeof(global::System.Collections.Generic.IReadOnlyList<ShaderBinding>))
        {
            return Create_IReadOnlyListShaderBinding(options);
        }

        if (type == typeof(global::System.Collections.Generic.IReadOnlyList<ShaderEntryPoint>))
        {
            return Create_IReadOnlyListShaderEntryPoint(options);
        }

        if (type == typeof(global::System.Collections.Generic.IReadOnlyList<ShaderGlslSampler>))
        {
            return Create_IReadOnlyListShaderGlslSampler(options);
        }

        if (type == typeof(global::System.Collections.Generic.IReadOnlyList<ShaderModuleEntry>))
        {
            return Create_IReadOnlyListShaderModuleEntry(options);
        }

        if (type == typeof(global::System.Collections.Generic.IReadOnlyList<ShaderSpecializationConstant>))
        {
            return Create_IReadOnlyListShaderSpecializationConstant(options);
        }

        if (type == typeof(global::System.Collections.Generic.IReadOnlyList<ShaderTarget>))
        {
            return Create_IReadOnlyListShaderTarget(options);
        }

        if (type == typeof(global::System.Collections.Generic.IReadOnlyList<ShaderUniformField>))
        {
            return Create_IReadOnlyListShaderUniformField(options);
        }

        if (type == typeof(global::System.Collections.Generic.IReadOnlyList<ShaderVariantEntry>))
        {
            return Create_IReadOnlyListShaderVariantEntry(options);
        }

        if (type == typeof(global::System.Collections.Generic.IReadOnlyList<int>))
        {
            return Create_IReadOnlyListInt32(options);
        }

        if (type == typeof(int))
        {
            return Create_Int32(options);
        }

        if (type == typeof(int?))
        {
            return Create_NullableInt32(options);
        }

        if (type == typeof(string))
        {
            return Create_String(options);
        }

        if (type == typeof(uint))
        {
            return Create_UInt32(options);
        }

        // Null tells the caller this context has no metadata for the type. Serializing such a type
        // through these options then fails in the serializer, not here.
        return null;
    }
}
