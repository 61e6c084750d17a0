#!/usr/bin/env python3
"""Builds the embedded shader library from the GLSL sources in glsl/.

Called by ShaderLibrary.targets before compile:  ShaderLibrary.py <glsl dir> <output dir>

glsl/ShaderModules.json lists every module, the base name of its stage sources (<source>.vertex.glsl,
<source>.fragment.glsl, <source>.compute.glsl, Vulkan GLSL with includes from glsl/include) and its
variants with their defines and targets. For each module and variant this writes, into the output
directory:
  <id>.<variant>.spv                all stages compiled by glslangValidator and joined by spirv-link (Vulkan)
  <id>.<variant>.<stage>.glsl       each stage as OpenGL GLSL 4.50, written back from SPIR-V by spirv-cross
  <id>.<variant>.reflection.json    what the passes bind, read from the SPIR-V by spirv-cross --reflect
and ShaderModules.json itself.

OpenGL: each stage is compiled once more with OPENGL defined (a source that reads its push block per
instance there says so); spirv-cross pairs every texture with its sampler and turns the push block into
a uniform block; each kind of resource is then numbered from 0 (the push block takes uniform or, read
per instance, storage unit 0), and the reflection records the units. The OpenGL program is compiled
and linked again by glslangValidator, so a stage that would not build on OpenGL fails the build too.
A variant whose targets leave out Glsl (a ray-query kernel) is built for Vulkan 1.2 alone.
"""
import json
import os
import shutil
import struct
import subprocess
import sys
import tempfile
from concurrent.futures import ThreadPoolExecutor

STAGES = [("vertex", "vert", "Vertex"), ("fragment", "frag", "Fragment"), ("compute", "comp", "Compute")]

# The storage formats ShaderStorageFormat names, by their GLSL layout qualifier.
STORAGE_FORMATS = {
    "rgba8": "Rgba8Unorm", "rgba8_snorm": "Rgba8Snorm", "rgba8ui": "Rgba8Uint", "rgba8i": "Rgba8Sint",
    "rgba16f": "Rgba16Float", "rgba16ui": "Rgba16Uint", "rgba16i": "Rgba16Sint", "rgba32f": "Rgba32Float",
    "rgba32ui": "Rgba32Uint", "r16f": "R16Float", "r32f": "R32Float", "r32ui": "R32Uint", "r32i": "R32Sint",
    "rg32f": "Rg32Float", "r11f_g11f_b10f": "R11G11B10Float", "r8": "R8Unorm",
}

SCALAR_BYTES = {"float": 4, "int": 4, "uint": 4, "bool": 4, "double": 8}


def tool(name, package):
    path = shutil.which(name)
    if path is None:
        sys.exit(f"ShaderLibrary: {name} is not installed (Debian: apt-get install {package}).")
    return path


GLSLANG = tool("glslangValidator", "glslang-tools")
SPIRV_LINK = tool("spirv-link", "spirv-tools")
SPIRV_VAL = tool("spirv-val", "spirv-tools")
SPIRV_CROSS = tool("spirv-cross", "spirv-cross")


def run(args, what):
    done = subprocess.run(args, capture_output=True, text=True)
    if done.returncode != 0:
        raise RuntimeError(f"{what} failed:\n{done.stdout}{done.stderr}")
    return done.stdout


def type_bytes(types, name, member):
    """Bytes one member takes, by the offsets and strides the compiler gave it."""
    if "array" in member:
        count = 1
        for n in member["array"]:
            count *= max(n, 1)
        return member["array_stride"] * count
    kind = member["type"]
    if kind in types:
        return block_bytes(types, kind)
    if kind.startswith("mat") or kind.startswith("dmat"):
        columns = int(kind.split("mat")[1][0])
        return member["matrix_stride"] * columns
    base = {"v": "float", "i": "int", "u": "uint", "b": "bool", "d": "double"}
    if kind.endswith(("vec2", "vec3", "vec4")):
        scalar = SCALAR_BYTES[base[kind[0]] if kind[0] != "v" else "float"]
        return scalar * int(kind[-1])
    return SCALAR_BYTES[kind]


def block_bytes(types, name):
    members = types[name]["members"]
    return max((m["offset"] + type_bytes(types, name, m) for m in members), default=0)


def globals_fields(types, name):
    """The globals block's fields by name; an array's elements also each by their own name
    ("uSkySh[3]"), as the kernels' callers set them one element at a time."""
    fields = []
    for m in types[name]["members"]:
        fields.append({"name": m["name"], "offset": m["offset"], "size": type_bytes(types, name, m)})
        if "array" in m and len(m["array"]) == 1:
            element = {k: v for k, v in m.items() if k not in ("array", "array_size_is_literal", "array_stride")}
            size = type_bytes(types, name, element)
            for i in range(m["array"][0]):
                fields.append({"name": f"{m['name']}[{i}]", "offset": m["offset"] + i * m["array_stride"], "size": size})
    return fields


def texture_binding(entry, kind):
    t = entry["type"]
    binding = {"name": entry["name"], "group": entry.get("set", 0), "binding": entry["binding"], "kind": kind}
    dims = 3 if "3D" in t else 1 if "1D" in t else 2
    binding["dimensions"] = dims
    if "Array" in t:
        binding["arrayed"] = True
    return binding


def spec_default(constant):
    value = constant["default_value"]
    if constant["type"] == "bool":
        return 1 if value else 0
    if constant["type"] == "float":
        return struct.unpack("<I", struct.pack("<f", float(value)))[0]
    return int(value) & 0xFFFFFFFF


def combined_samplers(glsl, images, samplers):
    """The texture units spirv-cross gave each texture and sampler pair: (texture, sampler or None, unit, shadow)."""
    pairs = []
    for line in glsl.splitlines():
        line = line.strip()
        if "SPIRV_Cross_Combined" not in line or not line.startswith("layout(binding"):
            continue
        unit = int(line.split("binding = ")[1].split(")")[0].split(",")[0])
        declared = line.rstrip(";").split()
        gl_type, combined = declared[-2], declared[-1][len("SPIRV_Cross_Combined"):]
        for texture in images:
            if not combined.startswith(texture):
                continue
            rest = combined[len(texture):]
            if rest == "SPIRV_Cross_DummySampler":
                pairs.append((texture, None, unit, "Shadow" in gl_type))
                break
            if rest in samplers:
                pairs.append((texture, rest, unit, "Shadow" in gl_type))
                break
        else:
            raise RuntimeError(f"cannot tell the texture and sampler of {combined}")
    return pairs


def gl_declarations(gl):
    """The resources an OpenGL stage declares: (kind, name, the text of its layout qualifier)."""
    found = []
    for line in gl.splitlines():
        if not line.startswith("layout(") or (" uniform " not in line and " buffer " not in line):
            continue
        qualifier = line[:line.index(")") + 1]
        words = line[len(qualifier):].replace(";", " ").split()
        if "buffer" in words:
            found.append(("buffer", words[words.index("buffer") + 1], qualifier))
        elif words[-1:] and words[-2:-1] and words[-2].startswith(("sampler", "isampler", "usampler")):
            found.append(("texture", words[-1], qualifier))
        elif words[-2:-1] and "image" in words[-2]:
            found.append(("image", words[-1], qualifier))
        elif "uniform" in words and words.index("uniform") + 1 < len(words):
            found.append(("uniform", words[words.index("uniform") + 1], qualifier))
    return found


def assign_units(gl_stages):
    """One unit per resource and kind, in the order of their Vulkan set and binding."""
    declared = {}
    for gl in gl_stages:
        for kind, name, qualifier in gl_declarations(gl):
            binding = int(qualifier.split("binding = ")[1].split(",")[0].split(")")[0]) if "binding = " in qualifier else -1
            declared[(kind, name)] = min(binding, declared.get((kind, name), binding))
    units, next_unit = {}, {}
    for (kind, name), binding in sorted(declared.items(), key=lambda item: (item[1], item[0][1])):
        # The push block (unnumbered uniform block, or the PushRecords storage block) takes unit 0.
        if (kind == "uniform" and binding < 0) or (kind == "buffer" and name == "PushRecords"):
            units[(kind, name)] = 0
            continue
        first = 1 if kind in ("uniform", "buffer") else 0
        units[(kind, name)] = next_unit.setdefault(kind, first)
        next_unit[kind] += 1
    return units


def renumber(gl, units):
    lines = gl.splitlines(keepends=True)
    declarations = {(kind, name): qualifier for kind, name, qualifier in gl_declarations(gl)}
    for i, line in enumerate(lines):
        for (kind, name), qualifier in declarations.items():
            if not line.startswith(qualifier) or name not in line.split():
                if not (line.startswith(qualifier) and (name + ";") in line):
                    continue
            inner = qualifier[len("layout("):-1].split(", ")
            inner = [part for part in inner if not part.startswith("binding = ")]
            inner.insert(0, f"binding = {units[(kind, name)]}")
            lines[i] = "layout(" + ", ".join(inner) + ")" + line[len(qualifier):]
            break
    return "".join(lines)


def build_variant(glsl_dir, out_dir, work, module, variant):
    ident, source, name = module["id"], module.get("source") or module["id"], variant["name"]
    defines = [f"-D{k}={v}" if v != "" else f"-D{k}" for k, v in variant.get("defines", {}).items()]
    label = f"{ident}.{name}"
    # A variant built for Vulkan alone (a ray-query kernel, which OpenGL has no form of) is
    # compiled for Vulkan 1.2, the first with ray queries.
    opengl = "Glsl" in (variant.get("targets") or ["Glsl"])
    env = "vulkan1.1" if opengl else "vulkan1.2"
    stage_spv, reflections, entry_points, gl_sources = [], [], [], {}
    for stage, short, stage_name in STAGES:
        path = os.path.join(glsl_dir, f"{source}.{stage}.glsl")
        if not os.path.exists(path):
            continue
        spv = os.path.join(work, f"{label}.{stage}.spv")
        run([GLSLANG, "-V", "--target-env", env, "-S", short, "-I" + glsl_dir, *defines, "-o", spv, path],
            f"{label} {stage} (glslangValidator)")
        reflection = json.loads(run([SPIRV_CROSS, spv, "--reflect"], f"{label} {stage} (spirv-cross --reflect)"))
        stage_spv.append(spv)
        reflections.append(reflection)
        for entry in reflection["entryPoints"]:
            size = entry.get("workgroup_size", []) if stage == "compute" else []
            entry_points.append({"name": entry["name"], "stage": stage_name, "workgroupSize": size})
        if not opengl:
            gl_sources[(stage, short)] = ""
            continue
        # The OpenGL form is compiled once more with OPENGL defined, for the sources that read their
        # push block differently there (GeomLit's, read per instance).
        gl_spv = os.path.join(work, f"{label}.{stage}.opengl.spv")
        run([GLSLANG, "-V", "--target-env", "vulkan1.1", "-S", short, "-I" + glsl_dir, *defines, "-DOPENGL=1",
             "-o", gl_spv, path], f"{label} {stage} OpenGL form (glslangValidator)")
        gl = run([SPIRV_CROSS, gl_spv, "--version", "450", "--no-es", "--combined-samplers-inherit-bindings",
                  "--glsl-emit-push-constant-as-ubo"], f"{label} {stage} (spirv-cross)")
        gl_sources[(stage, short)] = gl
    if not stage_spv:
        raise RuntimeError(f"{label}: no stage source {source}.<vertex|fragment|compute>.glsl in {glsl_dir}")

    # Vulkan: one module holding every stage's entry point.
    linked = os.path.join(out_dir, f"{label}.spv")
    if len(stage_spv) == 1:
        shutil.copyfile(stage_spv[0], linked)
    else:
        run([SPIRV_LINK, "--target-env", env, *stage_spv, "-o", linked], f"{label} (spirv-link)")
    run([SPIRV_VAL, "--target-env", env, linked], f"{label} (spirv-val)")

    # OpenGL has one set of units per kind of resource, where Vulkan has sets: every texture and
    # sampler pair, uniform block, storage block and image of the program gets its own unit, the
    # same in every stage, and the push block the first uniform (or, read per instance, storage) unit.
    units = assign_units(gl_sources.values())
    gl_sources = {key: renumber(gl, units) for key, gl in gl_sources.items()}

    # OpenGL: each stage, and the program they link into, checked by glslang's OpenGL front end.
    checked = []
    for (stage, short), gl in gl_sources.items() if opengl else []:
        with open(os.path.join(out_dir, f"{label}.{stage}.glsl"), "w", encoding="utf-8") as f:
            f.write(gl)
        check = os.path.join(work, f"{label}.{short}")
        with open(check, "w", encoding="utf-8") as f:
            f.write(gl)
        checked.append(check)
    if opengl:
        run([GLSLANG, "-l", *checked], f"{label} OpenGL program (glslangValidator)")

    bindings, push, specs, gl_samplers, globals_ = {}, None, {}, {}, None
    for reflection, gl in zip(reflections, gl_sources.values()):
        types = reflection.get("types", {})
        images = [i["name"] for i in reflection.get("separate_images", [])]
        samplers = [s["name"] for s in reflection.get("separate_samplers", [])]
        pairs = combined_samplers(gl, images, samplers)
        shadow_textures = {t for t, _, _, shadow in pairs if shadow}
        shadow_samplers = {s for _, s, _, shadow in pairs if shadow and s}
        for entry in reflection.get("separate_images", []):
            b = texture_binding(entry, "Texture")
            if entry["type"].startswith("u"):
                b["sampleType"] = "UnsignedInt"
            elif entry["type"].startswith("i"):
                b["sampleType"] = "SignedInt"
            elif entry["name"] in shadow_textures:
                b["sampleType"] = "Depth"
            bindings[(b["group"], b["binding"])] = b
        for entry in reflection.get("separate_samplers", []):
            b = {"name": entry["name"], "group": entry.get("set", 0), "binding": entry["binding"], "kind": "Sampler"}
            if entry["name"] in shadow_samplers:
                b["comparison"] = True
            bindings[(b["group"], b["binding"])] = b
        for entry in reflection.get("images", []):
            b = texture_binding(entry, "Image")
            b["storageFormat"] = STORAGE_FORMATS[entry["format"]]
            b["storageAccess"] = "ReadOnly" if entry.get("readonly") else "None" if entry.get("writeonly") else "ReadWrite"
            if opengl:
                b["glslUnit"] = units[("image", entry["name"])]
            bindings[(b["group"], b["binding"])] = b
        for entry in reflection.get("ssbos", []):
            b = {"name": entry["name"], "group": entry.get("set", 0), "binding": entry["binding"], "kind": "Buffer",
                 "storageAccess": "ReadOnly" if entry.get("readonly") else "ReadWrite"}
            if opengl:
                b["glslUnit"] = units[("buffer", entry["name"])]
            bindings[(b["group"], b["binding"])] = b
        for entry in reflection.get("ubos", []):
            b = {"name": entry["name"], "group": entry.get("set", 0), "binding": entry["binding"], "kind": "Block"}
            if opengl:
                b["glslUnit"] = units[("uniform", entry["name"])]
            bindings[(b["group"], b["binding"])] = b
            # The compute kernels' "globals" block (ComputeBindingSpace.GlobalsBinding): its fields by
            # name, which the compute device sets one by one.
            if entry["binding"] == 49:
                globals_ = {"name": entry["name"], "group": b["group"], "binding": 49,
                            "size": (entry["block_size"] + 15) // 16 * 16,
                            "fields": globals_fields(types, entry["type"])}
        for entry in reflection.get("acceleration_structures", []):
            b = {"name": entry["name"], "group": entry.get("set", 0), "binding": entry["binding"],
                 "kind": "AccelerationStructure"}
            bindings[(b["group"], b["binding"])] = b
        for entry in reflection.get("push_constants", []):
            size = (block_bytes(types, entry["type"]) + 15) // 16 * 16
            # Vulkan pushes it; OpenGL reads it as the uniform block at unit 0, which spirv-cross leaves unnumbered.
            if push is None or size > push["size"]:
                push = {"name": types[entry["type"]]["name"], "size": size, "group": 3, "binding": 0, "glslUnit": 0}
        for entry in reflection.get("specialization_constants", []):
            specs[entry["id"]] = {"name": entry["name"], "id": entry["id"], "default": spec_default(entry)}
        for texture, sampler, unit, _ in pairs:
            gl_samplers[(texture, sampler)] = {"texture": texture, "sampler": sampler, "unit": unit}

    reflection = {
        "module": ident,
        "variant": name,
        "entryPoints": entry_points,
        "bindings": [bindings[k] for k in sorted(bindings)],
        "pushBlock": push,
        "specializationConstants": [specs[k] for k in sorted(specs)],
        "globals": globals_,
        "glslSamplers": [{k: v for k, v in p.items() if v is not None} for p in gl_samplers.values()],
    }
    with open(os.path.join(out_dir, f"{label}.reflection.json"), "w", encoding="utf-8") as f:
        json.dump(reflection, f, indent=2)


def main():
    glsl_dir, out_dir = sys.argv[1], sys.argv[2]
    if os.path.isdir(out_dir):
        shutil.rmtree(out_dir)
    os.makedirs(out_dir)
    with open(os.path.join(glsl_dir, "ShaderModules.json"), encoding="utf-8") as f:
        manifest = json.load(f)
    shutil.copyfile(os.path.join(glsl_dir, "ShaderModules.json"), os.path.join(out_dir, "ShaderModules.json"))
    jobs = [(m, v) for m in manifest["modules"] for v in (m.get("variants") or [{"name": "default"}])]
    failures = []
    with tempfile.TemporaryDirectory() as work, ThreadPoolExecutor(max_workers=os.cpu_count() or 4) as pool:
        for (module, variant), outcome in zip(jobs, pool.map(
                lambda job: _try(build_variant, glsl_dir, out_dir, work, *job), jobs)):
            if outcome is not None:
                failures.append(outcome)
    if failures:
        shutil.rmtree(out_dir)
        for failure in failures:
            print(f"error: {failure}", file=sys.stderr)
        sys.exit(1)


def _try(build, *args):
    try:
        build(*args)
        return None
    except RuntimeError as error:
        return str(error)


if __name__ == "__main__":
    main()
