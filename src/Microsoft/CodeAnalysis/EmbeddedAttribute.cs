namespace Microsoft.CodeAnalysis {
	using System;

	/// <summary>
	/// Indicates that a type has been duplicated into the current assembly.
	/// </summary>
	internal sealed class EmbeddedAttribute : Attribute {
		/// <summary>
		/// Marker only. It tags types copied into this assembly so they are not mistaken for the
		/// framework's own types.
		/// </summary>
		public EmbeddedAttribute() { }
	}
}

namespace System.Runtime.CompilerServices {
	/// <summary>
	/// Provides compile-time nullability context for code compiled without
	/// nullability.
	/// </summary>
	[AttributeUsage(
		AttributeTargets.Class
		| AttributeTargets.Struct
		| AttributeTargets.Method
		| AttributeTargets.Interface
		| AttributeTargets.Delegate,
		AllowMultiple = false,
		Inherited = false)]
	internal sealed class NullableContextAttribute : Attribute {
		/// <summary>
		/// One byte sets the default nullability for every reference type inside the annotated
		/// member or type.
		/// </summary>
		public readonly byte Flag;

		public NullableContextAttribute(byte p) => Flag = p;
	}
	/// <summary>
	/// Provides compile-time nullability context for code compiled without
	/// nullability.
	/// </summary>
	[AttributeUsage(
		AttributeTargets.Class
		| AttributeTargets.Property
		| AttributeTargets.Field
		| AttributeTargets.Event
		| AttributeTargets.Parameter
		| AttributeTargets.ReturnValue
		| AttributeTargets.GenericParameter,
		AllowMultiple = false,
		Inherited = false)]
	internal sealed class NullableAttribute : Attribute {
		public readonly byte[] NullableFlags;

		/// <summary>
		/// A single flag applies to the whole type, so it is stored as a one-element array.
		/// </summary>
		public NullableAttribute(byte p) => NullableFlags = new[] {p};

		/// <summary>
		/// Holds one flag per reference type position in a constructed or generic type.
		/// </summary>
		public NullableAttribute(byte[] p) => NullableFlags = p;
	}
}
