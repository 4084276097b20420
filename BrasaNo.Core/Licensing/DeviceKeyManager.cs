using System.Security.Cryptography;
using System.Text;

namespace BrasaNo.Core.Licensing;

/// <summary>
/// Gerencia o par de chaves do dispositivo com fallback TPM → software CNG (RSA-2048).
/// A chave privada nunca pode ser exportada — fica protegida pelo TPM da máquina (ou pelo KeyIso do Windows).
/// </summary>
public sealed class DeviceKeyManager
{
    /// <summary>
    /// This name locates the persisted key. Changing it makes every device create a new pair, so
    /// its public key changes.
    /// </summary>
    private const string KeyName = "FacePostGroupPro_DeviceKey_v1";
    private const string TpmProvider = "Microsoft Platform Crypto Provider";
    private const string SoftwareProvider = "Microsoft Software Key Storage Provider";
    private const int KeySizeBits = 2048;

    private CngKey? _key;
    private bool _isTpmProtected;

    /// <summary>True se a chave está protegida por TPM; false se usando CNG por software.</summary>
    public bool IsTpmProtected => _isTpmProtected;

    /// <summary>
    /// Retorna a chave pública em Base64 (SubjectPublicKeyInfo).
    /// Gera o par de chaves se ainda não existir.
    /// </summary>
    public string GetOrCreatePublicKey()
    {
        EnsureKeyLoaded();

        // Exported as DER SubjectPublicKeyInfo, then Base64.
        using var rsa = new RSACng(_key!);
        var publicKeyBytes = rsa.ExportSubjectPublicKeyInfo();
        return Convert.ToBase64String(publicKeyBytes);
    }

    /// <summary>
    /// Assina o nonce recebido do servidor com a chave privada do dispositivo.
    /// Retorna a assinatura em Base64.
    /// </summary>
    public string SignNonce(string nonce)
    {
        EnsureKeyLoaded();

        using var rsa = new RSACng(_key!);
        var nonceBytes = Encoding.UTF8.GetBytes(nonce);
        // The verifier must use the UTF-8 bytes of the nonce, SHA-256 and PKCS#1 v1.5 padding.
        var sig = rsa.SignData(nonceBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return Convert.ToBase64String(sig);
    }

    /// <summary>
    /// Valida localmente que a assinatura é válida (antes de enviar ao servidor).
    /// </summary>
    public bool VerifyLocalSignature(string nonce, string signatureBase64)
    {
        EnsureKeyLoaded();

        using var rsa = new RSACng(_key!);
        var nonceBytes = Encoding.UTF8.GetBytes(nonce);
        // Malformed Base64 throws FormatException instead of returning false.
        var sigBytes = Convert.FromBase64String(signatureBase64);
        return rsa.VerifyData(nonceBytes, sigBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    /// <summary>
    /// Opening is tried before creating so the same key survives restarts. Because an existing
    /// software key is opened before any TPM creation is tried, a machine keeps that software key
    /// even if a TPM becomes usable later.
    /// </summary>
    private void EnsureKeyLoaded()
    {
        if (_key != null) return;

        // Tentativa 1: abrir chave existente no TPM
        if (TryOpenKey(TpmProvider, out var tpmKey))
        {
            _key = tpmKey;
            _isTpmProtected = true;
            return;
        }

        // Tentativa 2: abrir chave existente por software (mesma máquina, sem TPM)
        if (TryOpenKey(SoftwareProvider, out var swKey))
        {
            _key = swKey;
            _isTpmProtected = false;
            return;
        }

        // Tentativa 3: criar chave nova no TPM
        if (TryCreateKey(TpmProvider, out var newTpmKey))
        {
            _key = newTpmKey;
            _isTpmProtected = true;
            return;
        }

        // Tentativa 4: criar chave nova por software (fallback para máquinas sem TPM)
        if (TryCreateKey(SoftwareProvider, out var newSwKey))
        {
            _key = newSwKey;
            _isTpmProtected = false;
            return;
        }

        throw new CryptographicException(
            "Não foi possível criar ou abrir uma chave CNG. " +
            "Verifique se o serviço KeyIso (CNG Key Isolation) está em execução.");
    }

    /// <summary>
    /// Any failure, such as a missing provider or denied access, counts as "not found".
    /// </summary>
    private static bool TryOpenKey(string provider, out CngKey? key)
    {
        key = null;
        try
        {
            var prov = new CngProvider(provider);
            if (CngKey.Exists(KeyName, prov))
            {
                key = CngKey.Open(KeyName, prov);
                return true;
            }
        }
        catch { }
        return false;
    }

    private static bool TryCreateKey(string provider, out CngKey? key)
    {
        key = null;
        try
        {
            var prov = new CngProvider(provider);
            var params_ = new CngKeyCreationParameters
            {
                Provider = prov,
                KeyUsage = CngKeyUsages.Signing,
                ExportPolicy = CngExportPolicies.None,
                KeyCreationOptions = CngKeyCreationOptions.None
            };
            // Key length in bits, as machine-endian bytes from BitConverter.
            params_.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(KeySizeBits), CngPropertyOptions.None));

            // A named key is persisted. Without the MachineKey option, it lives in the current
            // Windows user's key store.
            key = CngKey.Create(CngAlgorithm.Rsa, KeyName, params_);
            return true;
        }
        catch { }
        return false;
    }
}
