/*
 * Carries a directory name paired with its object GUID for an agent request.
 */
using System;

namespace SessionLimit.Model.DTOs.Agent.Request;

public class DcDto
{
  public string Name { get; set; }
  public Guid ObjectGuid { get; set; }
}
