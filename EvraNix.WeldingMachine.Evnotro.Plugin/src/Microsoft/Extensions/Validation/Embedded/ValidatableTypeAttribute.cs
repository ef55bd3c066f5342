/*
 * A marker attribute for classes that carries no data or behavior.
 */
using System;

namespace Microsoft.Extensions.Validation.Embedded;

[AttributeUsage(AttributeTargets.Class)]
internal sealed class ValidatableTypeAttribute : Attribute
{
    public ValidatableTypeAttribute()
    {
    }
}
