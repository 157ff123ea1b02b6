/*
 * Holds the fields of a license and checks them against two RSA signatures. The getters and
 * setters only store values. VerifySignature serializes the license to XML through
 * LicenseXmlWriter, removes elements from it to form the signed data, and checks that data with a
 * key loaded from the string table. The current signature is tried first; if it does not match,
 * the legacy signature is checked over a further reduced document.
 */
using System.Security.Cryptography;
using System.Text;
using System.Xml;

public sealed class SignedLicense
{
    /// <summary>
    /// Set only by VerifySignature.
    /// </summary>
    private bool verified;
    private string customerName;
    private string customerEmail;
    private bool isTrial;
    private string productName;
    private LicenseFeature[] features;
    private LicenseFeature activation;
    private string licenseType;
    private string issuer;
    private string expiryDate;
    private string comment;
    private byte[] signature;
    private byte[] legacySignature;

    public SignedLicense()
    {
    }

    public string GetCustomerName() =>
        this.customerName;

    public void SetCustomerName(string value)
    {
        this.customerName = value;
    }

    public string GetCustomerEmail() =>
        this.customerEmail;

    public void SetCustomerEmail(string value)
    {
        this.customerEmail = value;
    }

    public bool GetIsTrial() =>
        this.isTrial;

    public void SetIsTrial(bool value)
    {
        this.isTrial = value;
    }

    public string GetProductName() =>
        this.productName;

    public void SetProductName(string value)
    {
        this.productName = value;
    }

    public LicenseFeature[] GetFeatures() =>
        this.features;

    public void SetFeatures(LicenseFeature[] value)
    {
        this.features = value;
    }

    public LicenseFeature GetActivation() =>
        this.activation;

    public void SetActivation(LicenseFeature value)
    {
        this.activation = value;
    }

    public string GetLicenseType() =>
        this.licenseType;

    public void SetLicenseType(string value)
    {
        this.licenseType = value;
    }

    public string GetIssuer() =>
        this.issuer;

    public void SetIssuer(string value)
    {
        this.issuer = value;
    }

    public string GetExpiryDate() =>
        this.expiryDate;

    public void SetExpiryDate(string value)
    {
        this.expiryDate = value;
    }

    public string GetComment() =>
        this.comment;

    public void SetComment(string value)
    {
        this.comment = value;
    }

    public byte[] GetSignature() =>
        this.signature;

    public void SetSignature(byte[] value)
    {
        this.signature = value;
    }

    public byte[] GetLegacySignature() =>
        this.legacySignature;

    public void SetLegacySignature(byte[] value)
    {
        this.legacySignature = value;
    }

    public bool IsVerified() =>
        this.verified;

    /// <summary>
    /// Both byte sequences are built before any check. The first removes two top-level elements and
    /// takes the UTF-8 of the remaining XML. The second continues from that same document: it
    /// removes a child from activationElement and from each element in featureNodes, then two more
    /// top-level elements. data must be captured before those further removals change the document.
    /// </summary>
    public bool VerifySignature()
    {
        byte[] legacyData = null;
        byte[] data = null;
        XmlDocument document = LicenseXmlWriter.bzs(this);
        document.DocumentElement.RemoveChild(document.DocumentElement[StringTable.Get(-302980330)]);
        document.DocumentElement.RemoveChild(document.DocumentElement[StringTable.Get(-302980236)]);
        data = Encoding.UTF8.GetBytes(document.OuterXml);
        XmlElement activationElement = document.DocumentElement[StringTable.Get(-302980241)];
        activationElement.RemoveChild(activationElement[StringTable.Get(-302980283)]);
        XmlNodeList featureNodes = document.DocumentElement[StringTable.Get(-302973776)].GetElementsByTagName(StringTable.Get(-302973781));
        for (int i = 0; i < featureNodes.Count; i++)
        {
            XmlElement featureElement = (XmlElement) featureNodes[i];
            featureElement.RemoveChild(featureElement[StringTable.Get(-302980283)]);
        }
        document.DocumentElement.RemoveChild(document.DocumentElement[StringTable.Get(-302973811)]);
        document.DocumentElement.RemoveChild(document.DocumentElement[StringTable.Get(-302973702)]);
        legacyData = Encoding.UTF8.GetBytes(document.OuterXml);
        // VerifyData hashes the data with the algorithm whose OID is mapped from the string table
        // name, then checks the signature with the loaded key.
        using (RSACryptoServiceProvider provider = new RSACryptoServiceProvider())
        {
            provider.FromXmlString(StringTable.Get(-302973740));
            if (provider.VerifyData(data, CryptoConfig.MapNameToOID(StringTable.Get(-302973458)), this.GetSignature()))
            {
                this.verified = true;
                return true;
            }
            // A match on the legacy signature alone returns true while IsVerified stays false.
            this.verified = false;
            return provider.VerifyData(legacyData, CryptoConfig.MapNameToOID(StringTable.Get(-302973458)), this.GetLegacySignature());
        }
    }
}
