using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using Godot;
using Protocol1401.Domain;

/// <summary>Bridge that lets Godot verify signed manifest files and receive the outcome as JSON.</summary>
public partial class ManifestBridge : RefCounted
{
  /// <summary>Verifies signed manifest bytes behind their committed owner-key without exposing its object.</summary>
  public string Verify(byte[] bytes, string key)
  {
    // Failures never reach Godot as exceptions. A RuleException reports its own code as the
    // reason, and any other exception reports "envelope".
    try { return new JsonObject { ["ok"] = true, ["manifest"] = SignedManifestFiles.Verify(bytes, key) }.ToJsonString(); }
    catch (Exception error) { return new JsonObject { ["ok"] = false, ["reason"] = error is RuleException rule ? rule.Code : "envelope" }.ToJsonString(); }
  }
}
