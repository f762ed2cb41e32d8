namespace Microsoft.CodeAnalysis
{
	// This attribute indicates that the type on which it is applied should be embedded into consuming
	// assemblies by the embedded types NuGet package. This feature is only supported for new-style SDK
	// projects (because for other projects, the MSBuild targets that invoke the embedded type packaging
	// won't work properly)

	// DO NOT CHANGE THE ACCESSIBILITY OF THIS ATTRIBUTE. This allows multiple assemblies to include
	// their own local copies of the attribute without conflicting.
#pragma warning disable IDE1006 // Naming Styles
	internal sealed class EmbeddedAttribute : System.Attribute
#pragma warning restore IDE1006 // Naming Styles
	{
	}
}
