/*
 * Declares a marker attribute that may appear once on classes, structs, enums, interfaces or
 * delegates, and is not inherited.
 */
namespace Microsoft.CodeAnalysis
{
    [System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Struct | System.AttributeTargets.Enum | System.AttributeTargets.Interface | System.AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
