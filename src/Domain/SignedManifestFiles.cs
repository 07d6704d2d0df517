/*
 * Checks a JSON envelope whose base64 payload carries an RSA SHA-256 PKCS#1 signature, then parses
 * that payload as a manifest and validates every file entry against limits from the content
 * catalog. When given the manifest URI, ValidateFiles also resolves each path through FileUri,
 * which pins it to the manifest's scheme and authority. Failures go through JsonData.Require with
 * a code and a message.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Protocol1401.Combat;
namespace Protocol1401.Domain;
/// <summary>Signed manifest verification and file trees.</summary>
public static class SignedManifestFiles
{
    /// <summary>
    /// Both limit objects are read once when the type initializes, and their values are looked up
    /// again on each use.
    /// </summary>
    private static readonly JsonObject Limits=JsonData.O(ContentContracts.Catalog,"package_limits");
    private static readonly JsonObject Delivery=JsonData.O(ContentContracts.Catalog,"delivery_limits");
    public static int MaximumFiles=>JsonData.I(Limits,"files");
    public static int MaximumManifestBytes=>JsonData.I(Limits,"manifest_bytes");
    public static JsonObject Verify(byte[] bytes,string publicKey,Uri manifestUri=null){
        // The envelope size is bounded before any JSON parsing or base64 decoding happens.
        JsonData.Require(bytes.Length>0 && bytes.Length<=MaximumManifestBytes,"manifest_size","Invalid manifest size");
        var envelope=JsonNode.Parse(bytes)!.AsObject();var payload=Convert.FromBase64String(JsonData.S(envelope,"payload"));var signature=Convert.FromBase64String(JsonData.S(envelope,"signature"));
        JsonData.Require(payload.Length>0 && payload.Length<=MaximumManifestBytes && signature.Length<=1024,"signature_size","Invalid envelope size");
        // The signature covers the decoded payload bytes rather than the envelope text, so only
        // the verified payload becomes the manifest.
        using var rsa=RSA.Create();rsa.ImportFromPem(publicKey);JsonData.Require(rsa.VerifyData(payload,signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1),"signature","Untrusted manifest signature");
        var manifest=JsonNode.Parse(payload)!.AsObject();ValidateFiles(manifest,manifestUri);return manifest;
    }
    /// <summary>Package, pack, asset, URL, type, size and identity validation.</summary>
    public static void ValidateFiles(JsonObject manifest,Uri manifestUri=null){
        var files=manifest["files"] as JsonArray;JsonData.Require(files!=null && files.Count>0 && files.Count<=JsonData.I(Limits,"files"),"files","Invalid manifest file list");long total=0;var seen=new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        // Each path must match one of three kinds: packages/<token>.pck, a JSON pack, or an asset
        // with a listed extension, and the kind picks its byte limit. A missing bytes field reads
        // as 0 and fails the bytes>0 test. The running total is checked after each entry.
        foreach(var item in files.OfType<JsonObject>()){var path=JsonData.S(item,"path");bool package=path.StartsWith("packages/",StringComparison.Ordinal) && path.EndsWith(".pck",StringComparison.Ordinal) && Token(path[9..^4]);bool pack=Relative(path,"packs/",["json"]);bool asset=Relative(path,"assets/",["png","jpg","jpeg","webp","glb","ogg","wav","bin"]);long bytes=item["bytes"]==null?0:JsonData.Integer(item["bytes"]!,"value");long limit=package?JsonData.I(Limits,"package_bytes"):asset?JsonData.I(Delivery,"asset_bytes"):JsonData.I(Delivery,"definition_bytes");JsonData.Require((package|pack|asset) && seen.Add(path) && Regex.IsMatch(JsonData.S(item,"sha256"),"^[0-9a-f]{64}$") && bytes>0 && bytes<=limit,"file_entry","Invalid manifest file entry");total+=bytes;JsonData.Require(total<=JsonData.I(Limits,"total_bytes"),"total_size","Invalid manifest total size");if(manifestUri!=null)FileUri(manifestUri,manifest,path);}
        // OfType skips non-object items and duplicate paths already failed in the loop, so this
        // count comparison rejects arrays that contain non-objects.
        JsonData.Require(seen.Count==files.Count,"file_entry","Invalid file entry type");
    }
    private static bool Token(string value)=>Regex.IsMatch(value,"^[a-z0-9_-]{1,80}$");
    /// <summary>
    /// Extension bin is allowed only under assets/motions/authored/. The path without its extension
    /// must split into 2 to 5 token segments, or 6 for terrain weight masks, e.g.
    /// packs/core/units.json gives packs, core, units.
    /// </summary>
    private static bool Relative(string path,string prefix,string[] extensions){if(path.Length>180 || !path.StartsWith(prefix,StringComparison.Ordinal))return false;var extensionIndex=path.LastIndexOf('.');if(extensionIndex<0 || !extensions.Contains(path[(extensionIndex+1)..],StringComparer.Ordinal))return false;if(path[(extensionIndex+1)..]=="bin" && !path.StartsWith("assets/motions/authored/",StringComparison.Ordinal))return false;var parts=path[..extensionIndex].Split('/');var terrainMask=path.StartsWith("assets/world/terrain_masks/",StringComparison.Ordinal)&&(path.EndsWith("/weights_0.png",StringComparison.Ordinal)||path.EndsWith("/weights_1.png",StringComparison.Ordinal));return parts.Length>=2&&parts.Length<=(terrainMask?6:5)&&parts.All(Token);}
    /// <summary>
    /// The files_base_url may move the root only within the manifest's scheme and authority. The
    /// added trailing slash makes the path append to the root instead of replacing its last
    /// segment.
    /// </summary>
    public static Uri FileUri(Uri manifestUri,JsonObject manifest,string path){var root=manifestUri;if(manifest["files_base_url"] is{}baseNode){var rawBase=baseNode.GetValue<string>();JsonData.Require(Uri.TryCreate(rawBase,UriKind.Absolute,out var parsedBase) && parsedBase.Scheme==manifestUri.Scheme && parsedBase.Authority==manifestUri.Authority && parsedBase.UserInfo=="" && parsedBase.Query=="" && parsedBase.Fragment=="" && !rawBase.Any(c=>char.IsWhiteSpace(c)||c=='\\'),"file_url","Invalid file origin");root=new Uri(rawBase.TrimEnd('/')+"/");}var url=new Uri(root,path);JsonData.Require(!path.StartsWith('/') && !path.Contains("..",StringComparison.Ordinal)&&!path.Contains(':')&&!path.Contains('\\')&&!path.Contains('%') && url.Scheme==manifestUri.Scheme && url.Authority==manifestUri.Authority,"file_url","Invalid relative file URL");return url;}
}
