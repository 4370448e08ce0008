using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.AuthenticatedEncryption.ConfigurationModel;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.Options;

namespace Fenvodor.Apim;

/// <summary>
/// Keys Data Protection, which protects the proxy's affinity values, from
/// <see cref="ApimOptions.AffinityKey"/>: every instance given the same key derives the same one
/// key, so a value one instance issued is read by all. Without the setting, Data Protection keeps
/// its own keys.
/// </summary>
public static class AffinityKeyRing
{
    // Past and future enough that the one key is always the active key.
    private static readonly DateTimeOffset s_activation = new(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private static readonly DateTimeOffset s_expiration = new(2999, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>Registers Data Protection, keyed from the affinity key when one is set.</summary>
    public static void Register(IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.AddDataProtection();

        services.AddOptions<KeyManagementOptions>().Configure<IOptions<ApimOptions>>((keys, apim) =>
        {
            if (apim.Value.AffinityKey is { Length: > 0 } secret)
            {
                keys.XmlRepository = new Ring(KeyOf(secret));
                keys.XmlEncryptor = null;
                keys.AutoGenerateKeys = false;
            }
        });

        // The same purposes on every instance, wherever each is installed.
        services.AddOptions<DataProtectionOptions>().Configure<IOptions<ApimOptions>>((protection, apim) =>
        {
            if (apim.Value.AffinityKey is { Length: > 0 })
            {
                protection.ApplicationDiscriminator = Program.ServiceName;
            }
        });
    }

    /// <summary>The one key, its id and master key derived from the setting.</summary>
    private static XElement KeyOf(string secret)
    {
        var derived = HKDF.DeriveKey(HashAlgorithmName.SHA512, Encoding.UTF8.GetBytes(secret), 80, info: "fenvodor-apim affinity"u8.ToArray());
        var descriptor = new AuthenticatedEncryptorDescriptor(new AuthenticatedEncryptorConfiguration(), new Secret(derived[..64])).ExportToXml();

        return new XElement("key",
            new XAttribute("id", new Guid(derived.AsSpan(64, 16))),
            new XAttribute("version", 1),
            new XElement("creationDate", s_activation),
            new XElement("activationDate", s_activation),
            new XElement("expirationDate", s_expiration),
            new XElement("descriptor",
                new XAttribute("deserializerType", descriptor.DeserializerType.AssemblyQualifiedName!),
                descriptor.SerializedDescriptorElement));
    }

    /// <summary>A key ring of the one derived key; nothing is ever stored in it.</summary>
    private sealed class Ring(XElement key) : IXmlRepository
    {
        public IReadOnlyCollection<XElement> GetAllElements() => [new XElement(key)];

        public void StoreElement(XElement element, string friendlyName)
        {
        }
    }
}
