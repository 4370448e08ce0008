using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Fenvodor.Apim;

/// <summary>A name a certificate may be admitted by, and how it has to be spelled to count.</summary>
internal readonly record struct CertificateName(string Value, StringComparison Comparison)
{
    /// <summary>Whether this name admits <paramref name="name"/>, compared as <see cref="Comparison"/> says.</summary>
    public bool Matches(string name)
    {
        return string.Equals(Value, name, Comparison);
    }
}

/// <summary>
/// The names a certificate is taken to stand under, either of which may name its caller: the common
/// names in its subject, and the ones carried in its subject alternative names.
/// </summary>
internal static class CertificateNames
{
    // The common name attribute and the subject alternative name extension, by OID.
    private const string CommonNameOid = "2.5.4.3";
    private const string AlternativeNamesOid = "2.5.29.17";

    /// <summary>
    /// GeneralName choices in the subject alternative name: rfc822Name is [1], dNSName [2],
    /// uniformResourceIdentifier [6].
    /// </summary>
    private static readonly Asn1Tag s_email = new(TagClass.ContextSpecific, 1);
    private static readonly Asn1Tag s_dns = new(TagClass.ContextSpecific, 2);
    private static readonly Asn1Tag s_uri = new(TagClass.ContextSpecific, 6);

    public static CertificateName[] Of(X509Certificate2 certificate)
    {
        var names = new List<CertificateName>();

        foreach (var relativeName in certificate.SubjectName.EnumerateRelativeDistinguishedNames())
        {
            // A multi-valued relative name is skipped even when it holds a common name.
            if (relativeName is { HasMultipleElements: false }
                && relativeName.GetSingleElementType().Value == CommonNameOid)
            {
                var value = relativeName.GetSingleElementValue();
                // An empty common name would let an empty name match, so it is left out.
                if (!string.IsNullOrEmpty(value))
                {
                    names.Add(new CertificateName(value, StringComparison.OrdinalIgnoreCase));
                }
            }
        }

        if (certificate.Extensions[AlternativeNamesOid] is { } alternative)
        {
            AddAlternative(alternative.RawData, names);
        }

        return names.ToArray();
    }

    /// <summary>
    /// Adds the email, DNS and URI entries of a subject alternative name extension: email and DNS
    /// names compare case-insensitively, URIs exactly. A malformed extension adds what was read
    /// before the fault.
    /// </summary>
    private static void AddAlternative(byte[] encoded, List<CertificateName> names)
    {
        try
        {
            // Strict DER. An extension in any other encoding fails at once and adds nothing.
            var reader = new AsnReader(encoded.AsMemory(), AsnEncodingRules.DER);
            var entries = reader.ReadSequence();

            while (entries.HasData)
            {
                var tag = entries.PeekTag();

                if (tag == s_email || tag == s_dns)
                {
                    // These names are implicitly tagged IA5 strings, read under their context tag.
                    names.Add(new CertificateName(entries.ReadCharacterString(UniversalTagNumber.IA5String, tag), StringComparison.OrdinalIgnoreCase));
                    continue;
                }

                if (tag == s_uri)
                {
                    names.Add(new CertificateName(entries.ReadCharacterString(UniversalTagNumber.IA5String, tag), StringComparison.Ordinal));
                    continue;
                }

                // Other kinds of name are skipped.
                entries.ReadEncodedValue();
            }
        }
        catch (Exception e) when (e is AsnContentException or CryptographicException)
        {
        }
    }
}
