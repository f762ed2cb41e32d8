using System;
using Microsoft.CodeAnalysis;

namespace System.Runtime.CompilerServices
{
	/// <summary>
	/// Indicates that an API is readonly.
	/// </summary>
	[Embedded]
	internal sealed class IsReadOnlyAttribute : Attribute
	{
	}
}
