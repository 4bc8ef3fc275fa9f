/*
 * Pairs a scope row's GUID with its scope name for sending to an agent.
 */
using System;

namespace SessionLimit.Model.DTOs.Agent.Response;

public class ActionTypesScopeResponseDto
{
    public Guid RowGUID { get; set; }
    public string ScopeName { get; set; }
}
