/*
 * Contract for checking an installer path against a list of certificate SHA-256 values.
 */
using System.Collections.Generic;

namespace RenriRio.Updates;

public interface IInstallerAuthenticity
{
    void Verify(string path, IReadOnlyList<string> certificateSha256);
}
