using System.ComponentModel.DataAnnotations;

namespace SessionLimit.Common.Attribute;

/// <summary>
/// Required never rejects a Guid, since Guid.Empty is still a value; this attribute does.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
public class RequiredGuidAttribute : ValidationAttribute
{
    public override bool IsValid(object value)
    {
        return value is Guid guid && guid != Guid.Empty;
    }
}
