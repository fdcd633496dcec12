/*
 * Defines the compiler-recognized attributes that record a module's ref safety rules version and
 * the nullable annotations of declarations, as internal types of this assembly.
 */
using System;

#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

#nullable enable

namespace System.Runtime.CompilerServices
{
  /// <summary>Indicates the version of the ref safety rules used by the module.</summary>
  [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
  internal sealed class RefSafetyRulesAttribute : Attribute
  {
    /// <summary>
    /// Version of the ref safety rules the module was compiled under.
    /// </summary>
    public readonly int Version;

    public RefSafetyRulesAttribute(int version)
       => this.Version = version;
  }

  /// <summary>Holds the nullable annotations of the attributed element.</summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event
                  | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
  internal sealed class NullableAttribute : Attribute
  {
    /// <summary>
    /// Holds one flag per type position, nested generic arguments included; the single-byte
    /// constructor wraps its flag in a one-element array, while the array constructor keeps the
    /// caller's array as given.
    /// </summary>
    public readonly byte[] NullableFlags;

    /// <summary>Initializes a new instance of the <see cref="NullableAttribute"/> class with the specified list of boolean values.</summary>
    /// <param name="flag">Specify whether some value is nullable.</param>
    public NullableAttribute(byte flag) => this.NullableFlags = new byte[] { flag };

    /// <summary>Initializes a new instance of the <see cref="NullableAttribute"/> class with the specified list of boolean values.</summary>
    /// <param name="flags">Specify the list of flags, including nested generics.</param>
    public NullableAttribute(byte[] flags) => this.NullableFlags = flags;
  }
}
