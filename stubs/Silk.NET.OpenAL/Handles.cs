// Stands in for the Silk.NET.OpenAL package, which NuGet does not serve here: it hands each call on
// to OpenAL Soft (libopenal.so.1, Debian's libopenal1) through P/Invoke.

namespace Silk.NET.OpenAL;

/// <summary>An OpenAL device (<c>ALCdevice</c>), only ever handled through a pointer.</summary>
public struct Device
{
}

/// <summary>An OpenAL context (<c>ALCcontext</c>), only ever handled through a pointer.</summary>
public struct Context
{
}
