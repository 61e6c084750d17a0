/*
 * Supplies System.Text.Json with ready-built metadata for ModProfile, which holds an int schema
 * and a dictionary from string keys to lists of ModProfileEntry records, each with id, path and
 * enabled flag. Options find metadata through the explicit IJsonTypeInfoResolver.GetTypeInfo,
 * which matches the exact requested type to a Create_ method. Each Create_ method lets a matching
 * converter registered in the options take over; otherwise it builds object, collection or value
 * metadata and stamps this context as the originating resolver. The public typed properties cache,
 * per context instance, whatever the options return for their type. The serialize handlers call
 * one another to write the nested shape directly, while reading goes through the types'
 * parameterized constructors because the init-only property setters throw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Buffers;
using System.Runtime.CompilerServices;

namespace FentaTec.Core.Content
{
    /// <summary>
    /// Provides a <see cref="JsonSerializerContext"/> that can be used to configure and create metadata for <see cref="ModProfile"/> and related types.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.3008")]
    [JsonSourceGenerationOptions(JsonSerializerDefaults.Web, WriteIndented = true)]
    [JsonSerializable(typeof(global::FentaTec.Core.Content.ModProfile))]
    public sealed class ModProfileJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Web defaults give camelCase property names, case-insensitive name matching on read and
        /// numbers accepted from JSON strings; WriteIndented adds line breaks and indentation. This
        /// instance is returned by GeneratedSerializerOptions, and Default is built on a copy of it
        /// rather than on this field itself.
        /// </summary>
        private static readonly JsonSerializerOptions s_defaultOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            WriteIndented = true,
        };
        /// <summary>
        /// Per-instance caches behind the public properties below, null until first read. Because
        /// they use ??= without locking, two threads reading a property for the first time may both
        /// ask the options and store equal results; the last store wins.
        /// </summary>
        private JsonTypeInfo<bool>? _Boolean;
        private JsonTypeInfo<global::FentaTec.Core.Content.ModProfile>? _ModProfile;
        private JsonTypeInfo<global::FentaTec.Core.Content.ModProfileEntry>? _ModProfileEntry;
        /// <summary>
        /// Cache for the dictionary type that ModProfile.Titles is declared as; only this exact
        /// closed interface type is resolved by this context.
        /// </summary>
        private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Core.Content.ModProfileEntry>>>? _IReadOnlyDictionaryStringIReadOnlyListModProfileEntry;
        private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Core.Content.ModProfileEntry>>? _IReadOnlyListModProfileEntry;
        private JsonTypeInfo<int>? _Int32;
        private JsonTypeInfo<string>? _String;

        /// <summary>
        /// Used by the attribute provider factories so the reflection lookups find instance members
        /// whether public or not; static members are excluded.
        /// </summary>
        private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags =
            global::System.Reflection.BindingFlags.Instance |
            global::System.Reflection.BindingFlags.Public |
            global::System.Reflection.BindingFlags.NonPublic;

        /// <summary>
        /// The default <see cref="JsonSerializerContext"/> associated with a default <see cref="JsonSerializerOptions"/> instance.
        /// </summary>
        public static ModProfileJsonContext Default { get; } = new ModProfileJsonContext(new JsonSerializerOptions(s_defaultOptions));

        /// <summary>
        /// Gets the <see cref="JsonTypeInfo"/> for <see cref="bool"/>.
        /// </summary>
        public JsonTypeInfo<bool> Boolean
            => _Boolean ??= (JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));

        /// <summary>
        /// Value metadata for bool, used for ModProfileEntry.Enabled; the same pattern is used for
        /// int and string further down.
        /// </summary>
        private JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options)
        {
            // A converter added to options.Converters that accepts bool takes priority over the
            // built-in Boolean converter.
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out JsonTypeInfo<bool> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool>(options, JsonMetadataServices.BooleanConverter);
            }

            // Records this context as the resolver that produced the metadata, whichever branch
            // built it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets the <see cref="JsonTypeInfo"/> for <see cref="global::FentaTec.Core.Content.ModProfile"/>.
        /// </summary>
        public JsonTypeInfo<global::FentaTec.Core.Content.ModProfile> ModProfile
            => _ModProfile ??= (JsonTypeInfo<global::FentaTec.Core.Content.ModProfile>)Options.GetTypeInfo(typeof(global::FentaTec.Core.Content.ModProfile));

        /// <summary>
        /// Builds object metadata for ModProfile; there is no parameterless creator, so
        /// deserialization must gather both constructor arguments before an instance exists.
        /// </summary>
        private JsonTypeInfo<global::FentaTec.Core.Content.ModProfile> Create_ModProfile(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::FentaTec.Core.Content.ModProfile>(options, out JsonTypeInfo<global::FentaTec.Core.Content.ModProfile> jsonTypeInfo))
            {
                // The creator casts args[0] to int and args[1] to the dictionary type; these
                // indices must stay in step with the Position values in ModProfileCtorParamInit.
                JsonObjectInfoValues<global::FentaTec.Core.Content.ModProfile> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::FentaTec.Core.Content.ModProfile((int)args[0], (global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Core.Content.ModProfileEntry>>)args[1]),
                    PropertyMetadataInitializer = _ => ModProfilePropInit(options),
                    ConstructorParameterMetadataInitializer = ModProfileCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::FentaTec.Core.Content.ModProfile).GetConstructor(InstanceMemberBindingFlags, binder: null, new global::System.Type[] { typeof(int), typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Core.Content.ModProfileEntry>>) }, modifiers: null),
                    SerializeHandler = ModProfileSerializeHandler,
                };

                // NumberHandling null sets no type-level override, so the options' setting
                // applies; under Web defaults "schema": "3" reads as 3.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::FentaTec.Core.Content.ModProfile>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes Schema and Titles for the metadata path. PropertyName is the CLR name; the
        /// camelCase naming policy in the options turns it into "schema" and "titles" on the wire.
        /// Setters exist only to throw, because values reach the object through the constructor
        /// parameters matched by name.
        /// </summary>
        private static JsonPropertyInfo[] ModProfilePropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[2];

            JsonPropertyInfoValues<int> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FentaTec.Core.Content.ModProfile),
                Converter = null,
                Getter = static obj => ((global::FentaTec.Core.Content.ModProfile)obj).Schema,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Schema",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FentaTec.Core.Content.ModProfile).GetProperty("Schema", InstanceMemberBindingFlags, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Schema is an int and cannot be null, so it gets no nullability flags.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<int>(options, info0);

            JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<ModProfileEntry>>> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FentaTec.Core.Content.ModProfile),
                Converter = null,
                Getter = static obj => ((global::FentaTec.Core.Content.ModProfile)obj).Titles,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Titles",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FentaTec.Core.Content.ModProfile).GetProperty("Titles", InstanceMemberBindingFlags, binder: null, returnType: typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<ModProfileEntry>>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<ModProfileEntry>>>(options, info1);
            // Marks Titles as non-nullable for both reading and writing; the serializer consults
            // these flags when the options respect nullable annotations.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            return properties;
        }

        /// <summary>
        /// Writes ModProfile without consulting per-property metadata, always in the order schema
        /// then titles. Example: Schema 2 and Titles holding "core" with one entry gives
        /// {"schema":2,"titles":{"core":[{"id":…,"path":…,"enabled":…}]}}, indented when the writer
        /// is set to indent.
        /// </summary>
        private void ModProfileSerializeHandler(Utf8JsonWriter writer, global::FentaTec.Core.Content.ModProfile? value)
        {
            // A null profile becomes the JSON literal null rather than an empty object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Uses the pre-encoded literal names, so the output key is "schema" even if a
            // different options naming policy were in effect.
            writer.WriteNumber(PropName_schema, value.Schema);
            writer.WritePropertyName(PropName_titles);
            // Calls the dictionary handler directly; a null Titles is written as "titles": null by
            // that handler.
            IReadOnlyDictionaryStringIReadOnlyListModProfileEntrySerializeHandler(writer, value.Titles);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Constructor parameter descriptions for ModProfile; Name is matched against incoming JSON
        /// properties and Position indexes the args array used by the creator. HasDefaultValue is
        /// false, so a missing property passes the type's default (0 or null) unless the options
        /// require constructor parameters.
        /// </summary>
        private static JsonParameterInfoValues[] ModProfileCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Schema",
                ParameterType = typeof(int),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Titles",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Core.Content.ModProfileEntry>>),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };

        /// <summary>
        /// Names encoded once at type initialization so each write skips escaping; they are literal
        /// camelCase strings matching the Web naming policy.
        /// </summary>
        private static readonly JsonEncodedText PropName_schema = JsonEncodedText.Encode("schema");
        private static readonly JsonEncodedText PropName_titles = JsonEncodedText.Encode("titles");

        /// <summary>
        /// Gets the <see cref="JsonTypeInfo"/> for <see cref="global::FentaTec.Core.Content.ModProfileEntry"/>.
        /// </summary>
        public JsonTypeInfo<global::FentaTec.Core.Content.ModProfileEntry> ModProfileEntry
            => _ModProfileEntry ??= (JsonTypeInfo<global::FentaTec.Core.Content.ModProfileEntry>)Options.GetTypeInfo(typeof(global::FentaTec.Core.Content.ModProfileEntry));

        /// <summary>
        /// Object metadata for ModProfileEntry, built the same way as ModProfile but with a
        /// three-argument constructor.
        /// </summary>
        private JsonTypeInfo<global::FentaTec.Core.Content.ModProfileEntry> Create_ModProfileEntry(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::FentaTec.Core.Content.ModProfileEntry>(options, out JsonTypeInfo<global::FentaTec.Core.Content.ModProfileEntry> jsonTypeInfo))
            {
                // args[0] is Id, args[1] is Path and args[2] is Enabled, in the order given by
                // ModProfileEntryCtorParamInit.
                JsonObjectInfoValues<global::FentaTec.Core.Content.ModProfileEntry> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::FentaTec.Core.Content.ModProfileEntry((string)args[0], (string)args[1], (bool)args[2]),
                    PropertyMetadataInitializer = _ => ModProfileEntryPropInit(options),
                    ConstructorParameterMetadataInitializer = ModProfileEntryCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::FentaTec.Core.Content.ModProfileEntry).GetConstructor(InstanceMemberBindingFlags, binder: null, new global::System.Type[] { typeof(string), typeof(string), typeof(bool) }, modifiers: null),
                    SerializeHandler = ModProfileEntrySerializeHandler,
                };

                // As with ModProfile, a null NumberHandling leaves number parsing to the options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::FentaTec.Core.Content.ModProfileEntry>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes Id, Path and Enabled in declaration order; like ModProfile, all setters throw
        /// and values come only through the constructor.
        /// </summary>
        private static JsonPropertyInfo[] ModProfileEntryPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[3];

            JsonPropertyInfoValues<string> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FentaTec.Core.Content.ModProfileEntry),
                Converter = null,
                Getter = static obj => ((global::FentaTec.Core.Content.ModProfileEntry)obj).Id,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FentaTec.Core.Content.ModProfileEntry).GetProperty("Id", InstanceMemberBindingFlags, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Id is flagged non-nullable on get and set; Path below gets the same flags, while
            // Enabled is a bool and needs none.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            JsonPropertyInfoValues<string> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FentaTec.Core.Content.ModProfileEntry),
                Converter = null,
                Getter = static obj => ((global::FentaTec.Core.Content.ModProfileEntry)obj).Path,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Path",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FentaTec.Core.Content.ModProfileEntry).GetProperty("Path", InstanceMemberBindingFlags, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            JsonPropertyInfoValues<bool> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FentaTec.Core.Content.ModProfileEntry),
                Converter = null,
                Getter = static obj => ((global::FentaTec.Core.Content.ModProfileEntry)obj).Enabled,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Enabled",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FentaTec.Core.Content.ModProfileEntry).GetProperty("Enabled", InstanceMemberBindingFlags, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Enabled uses the bool metadata resolved through the same options.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info2);

            return properties;
        }

        /// <summary>
        /// Writes an entry as a three-field object in fixed order. Example: Id "core", Path
        /// "mods/core", Enabled true gives {"id":"core","path":"mods/core","enabled":true}.
        /// </summary>
        private void ModProfileEntrySerializeHandler(Utf8JsonWriter writer, global::FentaTec.Core.Content.ModProfileEntry? value)
        {
            // Null entries inside a list are written as null, not skipped.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // WriteString writes JSON null when the string value is null, so a null Id or Path
            // still produces its key.
            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_path, value.Path);
            writer.WriteBoolean(PropName_enabled, value.Enabled);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Parameter order Id, Path, Enabled matches the args indices cast in the entry creator;
        /// Enabled missing from the JSON yields false unless the options require constructor
        /// parameters.
        /// </summary>
        private static JsonParameterInfoValues[] ModProfileEntryCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Id",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Path",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Enabled",
                ParameterType = typeof(bool),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };

        /// <summary>
        /// Pre-encoded entry field names, written literally by ModProfileEntrySerializeHandler.
        /// </summary>
        private static readonly JsonEncodedText PropName_id = JsonEncodedText.Encode("id");
        private static readonly JsonEncodedText PropName_path = JsonEncodedText.Encode("path");
        private static readonly JsonEncodedText PropName_enabled = JsonEncodedText.Encode("enabled");

        /// <summary>
        /// Gets the <see cref="JsonTypeInfo"/> for <see cref="global::System.Collections.Generic.IReadOnlyDictionary{TKey, TValue}"/>.
        /// </summary>
        public JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Core.Content.ModProfileEntry>>> IReadOnlyDictionaryStringIReadOnlyListModProfileEntry
            => _IReadOnlyDictionaryStringIReadOnlyListModProfileEntry ??= (JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Core.Content.ModProfileEntry>>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Core.Content.ModProfileEntry>>));

        /// <summary>
        /// Collection metadata for the Titles dictionary; deserialization fills a
        /// Dictionary&lt;string, IReadOnlyList&lt;ModProfileEntry&gt;&gt;, which is what callers
        /// receive behind the read-only interface.
        /// </summary>
        private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Core.Content.ModProfileEntry>>> Create_IReadOnlyDictionaryStringIReadOnlyListModProfileEntry(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Core.Content.ModProfileEntry>>>(options, out JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Core.Content.ModProfileEntry>>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Core.Content.ModProfileEntry>>> collectionInfo = new()
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Core.Content.ModProfileEntry>>(),
                    SerializeHandler = IReadOnlyDictionaryStringIReadOnlyListModProfileEntrySerializeHandler,
                };

                // The key and value types given here let the library read each key as a string and
                // each value through the list metadata.
                jsonTypeInfo = JsonMetadataServices.CreateIReadOnlyDictionaryInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Core.Content.ModProfileEntry>>, string, global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Core.Content.ModProfileEntry>>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes the dictionary as a JSON object in its enumeration order. An empty dictionary
        /// gives {} and a null one gives null.
        /// </summary>
        private void IReadOnlyDictionaryStringIReadOnlyListModProfileEntrySerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Core.Content.ModProfileEntry>>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // Example: keys "core" and "extra", the second with an empty list, give
            // {"core":[{…}],"extra":[]}.
            foreach (global::System.Collections.Generic.KeyValuePair<string, global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Core.Content.ModProfileEntry>> entry in value)
            {
                // Keys are written as stored, with no naming policy applied, so their case in the
                // JSON is exactly the dictionary's.
                writer.WritePropertyName(entry.Key);
                IReadOnlyListModProfileEntrySerializeHandler(writer, entry.Value);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Gets the <see cref="JsonTypeInfo"/> for <see cref="global::System.Collections.Generic.IReadOnlyList{T}"/>.
        /// </summary>
        public JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Core.Content.ModProfileEntry>> IReadOnlyListModProfileEntry
            => _IReadOnlyListModProfileEntry ??= (JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Core.Content.ModProfileEntry>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Core.Content.ModProfileEntry>));

        /// <summary>
        /// Collection metadata for the entry lists; ObjectCreator is null, so the library's
        /// enumerable handling picks the concrete list built when reading.
        /// </summary>
        private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Core.Content.ModProfileEntry>> Create_IReadOnlyListModProfileEntry(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Core.Content.ModProfileEntry>>(options, out JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Core.Content.ModProfileEntry>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Core.Content.ModProfileEntry>> collectionInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListModProfileEntrySerializeHandler,
                };

                // The element type argument ties each array element to the ModProfileEntry
                // metadata above.
                jsonTypeInfo = JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Core.Content.ModProfileEntry>, global::FentaTec.Core.Content.ModProfileEntry>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes a list as a JSON array, in index order, using the entry handler for each element;
        /// an empty list gives [] and a null list gives null.
        /// </summary>
        private void IReadOnlyListModProfileEntrySerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Core.Content.ModProfileEntry>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            foreach (global::FentaTec.Core.Content.ModProfileEntry item in value)
            {
                ModProfileEntrySerializeHandler(writer, item);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Gets the <see cref="JsonTypeInfo"/> for <see cref="int"/>.
        /// </summary>
        public JsonTypeInfo<int> Int32
            => _Int32 ??= (JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int));

        /// <summary>
        /// Value metadata for int, used for ModProfile.Schema, with the same converter override
        /// check as bool.
        /// </summary>
        private JsonTypeInfo<int> Create_Int32(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out JsonTypeInfo<int> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<int>(options, JsonMetadataServices.Int32Converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets the <see cref="JsonTypeInfo"/> for <see cref="string"/>.
        /// </summary>
        public JsonTypeInfo<string> String
            => _String ??= (JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));

        /// <summary>
        /// Value metadata for string, used for Id, Path and the dictionary keys, with the same
        /// converter override check.
        /// </summary>
        private JsonTypeInfo<string> Create_String(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out JsonTypeInfo<string> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<string>(options, JsonMetadataServices.StringConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The source-generated options associated with this context.
        /// </summary>
        protected override JsonSerializerOptions GeneratedSerializerOptions { get; } = s_defaultOptions;

        /// <inheritdoc/>
        public ModProfileJsonContext() : base(null)
        {
        }

        /// <inheritdoc/>
        public ModProfileJsonContext(JsonSerializerOptions options) : base(options)
        {
        }

        /// <summary>
        /// Scans only the converters registered in the options. When one accepts the type, the
        /// result is plain value metadata wrapping that converter, so the object or collection
        /// metadata and the serialize handlers here are not used for that type. On false the out
        /// value is null and the caller builds its own.
        /// </summary>
        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }

            // The caller always assigns jsonTypeInfo when this returns false, so null is never
            // handed on.
            jsonTypeInfo = null!;
            return false;
        }

        /// <summary>
        /// Returns the first registered converter, in list order, whose CanConvert accepts the
        /// type; with two converters both accepting string, the one at the lower index wins. Null
        /// entries in the list are passed over, and null is returned when none match.
        /// </summary>
        private static JsonConverter? GetRuntimeConverterForType(Type type, JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                JsonConverter? converter = options.Converters[i];
                if (converter?.CanConvert(type) == true)
                {
                    // CanConvert was already checked on this converter, so the check is not
                    // repeated.
                    return ExpandConverter(type, converter, options, validateCanConvert: false);
                }
            }

            return null;
        }

        /// <summary>
        /// Turns a factory into the concrete converter for the type; a plain converter is returned
        /// unchanged.
        /// </summary>
        private static JsonConverter ExpandConverter(Type type, JsonConverter converter, JsonSerializerOptions options, bool validateCanConvert = true)
        {
            // Only reached with validateCanConvert true; the call in this class passes false.
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new InvalidOperationException(string.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
            }

            if (converter is JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options)!;
                // A factory that returns null or another factory cannot be used for a single type,
                // so this throws instead of returning it.
                if (converter is null or JsonConverterFactory)
                {
                    throw new InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                }
            }

            return converter;
        }

        /// <inheritdoc/>
        public override JsonTypeInfo? GetTypeInfo(Type type)
        {
            // Goes through the options so lookups share whatever caching and resolver chain the
            // options hold; yields null rather than throwing when no metadata is available for the
            // type.
            Options.TryGetTypeInfo(type, out JsonTypeInfo? typeInfo);
            return typeInfo;
        }

        /// <summary>
        /// Compares against each supported type by exact equality, so a derived type or a different
        /// closed generic such as List&lt;ModProfileEntry&gt; returns null. Each call builds fresh
        /// metadata, leaving caching to the options.
        /// </summary>
        JsonTypeInfo? IJsonTypeInfoResolver.GetTypeInfo(Type type, JsonSerializerOptions options)
        {
            if (type == typeof(bool))
            {
                return Create_Boolean(options);
            }

            if (type == typeof(global::FentaTec.Core.Content.ModProfile))
            {
                return Create_ModProfile(options);
            }

            if (type == typeof(global::FentaTec.Core.Content.ModProfileEntry))
            {
                return Create_ModProfileEntry(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Core.Content.ModProfileEntry>>))
            {
                return Create_IReadOnlyDictionaryStringIReadOnlyListModProfileEntry(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::FentaTec.Core.Content.ModProfileEntry>))
            {
                return Create_IReadOnlyListModProfileEntry(options);
            }

            if (type == typeof(int))
            {
                return Create_Int32(options);
            }

            if (type == typeof(string))
            {
                return Create_String(options);
            }

            return null;
        }
    }
}
