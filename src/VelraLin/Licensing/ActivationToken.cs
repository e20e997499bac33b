/*
 * Issues and checks activation tokens. Sign serializes the claims to JSON, signs those bytes with
 * RSA-PSS over SHA-256 and wraps payload, signature and a key id into an envelope. Verify reverses
 * this: it checks input limits, parses the envelope, matches the PEM key to the key id, verifies
 * the signature over the exact payload bytes, then checks the claims against the device and the
 * time. Every refusal, including parse errors, surfaces as CryptographicException.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
namespace VelraLin.Licensing;
public sealed record ActivationClaims(int Version,string Issuer,string Audience,Guid LicenseId,string HardwareId,DateTime IssuedUtc,DateTime ExpiresUtc,string? CompanyName=null,string? PersonalName=null,string? Product=null);
/// <summary>
/// The signed token as saved: Payload is the base64 JSON of the claims, and Signature its base64 RSA-PSS signature.
/// </summary>
public sealed record ActivationEnvelope(string Algorithm,string KeyId,string Payload,string Signature);
public static class ActivationToken{
 /// <summary>
 /// Accepts exactly 64 uppercase hex characters, the length of a SHA-256 hex string; lowercase
 /// letters are rejected.
 /// </summary>
 public static bool IsHardwareId(string? value){if(value is null||value.Length!=64)return false;foreach(char c in value)if(!((c>='0'&&c<='9')||(c>='A'&&c<='F')))return false;return true;}
 public static string Sign(ActivationClaims claims,RSA privateKey){
  // Keys under 3072 bits are refused here and again by Verify.
  if(privateKey.KeySize<3072)throw new CryptographicException("Use an RSA key of at least 3072 bits.");
  byte[]payload=JsonSerializer.SerializeToUtf8Bytes(claims);
  // The key id is the hex SHA-256 of the public key's SubjectPublicKeyInfo, so Verify can confirm
  // the supplied PEM is the signing key.
  return JsonSerializer.Serialize(new ActivationEnvelope("PS256",Convert.ToHexString(SHA256.HashData(privateKey.ExportSubjectPublicKeyInfo())),Convert.ToBase64String(payload),Convert.ToBase64String(privateKey.SignData(payload,HashAlgorithmName.SHA256,RSASignaturePadding.Pss))));
 }
 public static ActivationClaims Verify(string token,string publicKeyPem,string hardwareId,DateTime nowUtc,bool allowExpired=false){
  // Size and hardware id are checked before any parsing; tokens over 16384 characters are refused.
  if(string.IsNullOrWhiteSpace(token)||token.Length>16384||!IsHardwareId(hardwareId))throw new CryptographicException("Invalid activation token.");
  // A token that does not parse fails as CryptographicException too, like every other refusal.
  try{
  var envelope=JsonSerializer.Deserialize<ActivationEnvelope>(token)??throw new CryptographicException("Invalid activation token.");
  using RSA key=RSA.Create();key.ImportFromPem(publicKeyPem);
  if(key.KeySize<3072||envelope.Algorithm!="PS256"||envelope.KeyId!=Convert.ToHexString(SHA256.HashData(key.ExportSubjectPublicKeyInfo())))throw new CryptographicException("Untrusted activation signature.");
  byte[]payload=Convert.FromBase64String(envelope.Payload);
  // The signature covers the decoded payload bytes, so claims are deserialized only after they are
  // proven authentic.
  if(!key.VerifyData(payload,Convert.FromBase64String(envelope.Signature),HashAlgorithmName.SHA256,RSASignaturePadding.Pss))throw new CryptographicException("Invalid activation signature.");
  var claims=JsonSerializer.Deserialize<ActivationClaims>(payload)??throw new CryptographicException("Invalid activation claims.");
  // IssuedUtc may run up to five minutes ahead of nowUtc (now 12:00 accepts 12:04, refuses 12:06);
  // allowExpired skips only the expiry-versus-now test, and ExpiresUtc must still follow
  // IssuedUtc.
  if(claims.Version!=1||claims.Issuer!="VelraLin"||claims.Audience!="VelraLin.Desktop"||claims.LicenseId==Guid.Empty||claims.HardwareId!=hardwareId||claims.IssuedUtc.Kind!=DateTimeKind.Utc||claims.ExpiresUtc.Kind!=DateTimeKind.Utc||claims.IssuedUtc>nowUtc.AddMinutes(5)||(!allowExpired&&claims.ExpiresUtc<=nowUtc)||claims.ExpiresUtc<=claims.IssuedUtc)throw new CryptographicException("Activation is expired or is not valid for this device.");
  return claims;
  }catch(Exception ex)when(ex is JsonException or FormatException or ArgumentException){throw new CryptographicException("Invalid activation token.",ex);}}}
