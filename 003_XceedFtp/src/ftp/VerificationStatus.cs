/*
 * Each member takes its X509ChainStatusFlags value, so a chain status converts to this type with a
 * plain cast, bit for bit. Several problems combine into one value with bitwise OR.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Xceed.Ftp
{
  // The values are those of X509ChainStatusFlags, which the status is built from.
  [Flags]
  public enum VerificationStatus
  {
    /// <summary>
    /// Zero, so a status equal to NoError has no problem bit set; test the other members with a
    /// mask, not equality.
    /// </summary>
    NoError = X509ChainStatusFlags.NoError,
    NotTimeValid = X509ChainStatusFlags.NotTimeValid,
    NotTimeNested = X509ChainStatusFlags.NotTimeNested,
    Revoked = X509ChainStatusFlags.Revoked,
    NotSignatureValid = X509ChainStatusFlags.NotSignatureValid,
    NotValidForUsage = X509ChainStatusFlags.NotValidForUsage,
    UntrustedRoot = X509ChainStatusFlags.UntrustedRoot,
    RevocationStatusUnknown = X509ChainStatusFlags.RevocationStatusUnknown,
    Cyclic = X509ChainStatusFlags.Cyclic,
    InvalidExtension = X509ChainStatusFlags.InvalidExtension,
    InvalidPolicyConstraints = X509ChainStatusFlags.InvalidPolicyConstraints,
    InvalidBasicConstraints = X509ChainStatusFlags.InvalidBasicConstraints,
    InvalidNameConstraints = X509ChainStatusFlags.InvalidNameConstraints,
    HasNotSupportedNameConstraint = X509ChainStatusFlags.HasNotSupportedNameConstraint,
    HasNotDefinedNameConstraint = X509ChainStatusFlags.HasNotDefinedNameConstraint,
    HasNotPermittedNameConstraint = X509ChainStatusFlags.HasNotPermittedNameConstraint,
    HasExcludedNameConstraint = X509ChainStatusFlags.HasExcludedNameConstraint,
    /// <summary>
    /// Set when the chain could not be built up to a root certificate.
    /// </summary>
    PartialChain = X509ChainStatusFlags.PartialChain,
    CtlNotTimeValid = X509ChainStatusFlags.CtlNotTimeValid,
    CtlNotSignatureValid = X509ChainStatusFlags.CtlNotSignatureValid,
    CtlNotValidForUsage = X509ChainStatusFlags.CtlNotValidForUsage,
    OfflineRevocation = X509ChainStatusFlags.OfflineRevocation,
    NoIssuanceChainPolicy = X509ChainStatusFlags.NoIssuanceChainPolicy
  }
}
