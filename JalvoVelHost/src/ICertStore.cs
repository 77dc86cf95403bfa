using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace JalvoVel.Host;

/// <summary>
/// Source of the signing certificates offered over Native Messaging.
/// </summary>
public interface ICertStore
{
    IReadOnlyList<CertInfo> ListCerts(DateTimeOffset? now = null);

    X509Certificate2? FindByThumbprint(string thumbprint, DateTimeOffset? now = null);
}
