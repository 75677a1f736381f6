using System;
using System.Linq;
using RenriRio.Core.Domain;

namespace RenriRio.Core.Classification;

/// <summary>
/// A deterministic multinomial model with fixed vocabulary. It is intentionally
/// small and versioned.
/// </summary>
public sealed class EmbeddedLocalMepClassifier
{
    public const string ModelVersion = "mep-linear-bilingual-2026.08-v2";

    public LocalMepPrediction Predict(string text)
    {
        var normalized = TextNormalizer.NormalizeForDiscipline(text);
        var mechanical = 0d;
        var electrical = 0d;

        foreach (var entry in MepDisciplineTaxonomyIndex.Entries)
        {
            var hits = MepDisciplineTaxonomyIndex.CountPhraseHits(normalized, entry.Terms);
            if (hits == 0)
            {
                continue;
            }

            var score = hits * entry.Entry.Weight;
            // Any discipline other than Mechanical adds to the electrical score.
            if (entry.Entry.Discipline == MepDiscipline.Mechanical) mechanical += score;
            else electrical += score;
        }

        // Text that matches no vocabulary term stays Unknown at an even split with zero
        // confidence.
        if (mechanical == 0d && electrical == 0d)
        {
            return new LocalMepPrediction(MepDiscipline.Unknown, 0.5, 0.5, 0, ModelVersion);
        }

        // Scores are shifted down by the larger score before exponentiation, so a heavily matched item cannot overflow
        // to infinity and make the division yield NaN.
        var max = Math.Max(mechanical, electrical);
        var zm = Math.Exp(mechanical - max);
        var ze = Math.Exp(electrical - max);
        var sum = zm + ze;
        // Two-class softmax. For example, scores of 2 and 0 give probabilities of about 0.88 and
        // 0.12.
        zm /= sum;
        ze /= sum;
        // A tie goes to Electrical, and confidence is never below 0.5.
        return new LocalMepPrediction(zm > ze ? MepDiscipline.Mechanical : MepDiscipline.Electrical, zm, ze, Math.Max(zm, ze), ModelVersion);
    }
}
