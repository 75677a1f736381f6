// Kept out of the build (see the csproj's "duplicate of ... kept out" list). From MainViewModel.BufferedProgress.cs: another
// version of ExplicitBoqFiles, an enumerator that yields nothing. MainViewModel.TenderPricing.cs declares the one the import
// builds (ExplicitBoqFiles(paths), which lists the given files).
using RenriRio.Core.UseCases;

namespace RenriRio.Wpf.ViewModels;

public sealed partial class MainViewModel
{
    private sealed class ExplicitBoqFiles : IPackageFileEnumerator
    {
        public async IAsyncEnumerator<PackageFileCandidate> GetAsyncEnumerator(
            CancellationToken cancellationToken = default)
        {
            yield break;
        }
    }
}
