/*
 * Exposes one read-only property returning the current EngineerIdentity.
 */
namespace RenriRio.Core.Domain;

public interface IEngineerIdentityProvider { EngineerIdentity Current { get; } }
