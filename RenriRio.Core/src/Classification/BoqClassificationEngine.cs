/*
 * Classify decides whether a candidate workbook holds MEP bill-of-quantities content, and which
 * discipline, by scoring vocabulary hits in the file name, the folder path and the probed sheets.
 * Name and folder hits set the starting mechanical, electrical and other scores, and probe
 * failures return early with a name-only guess or Unknown. Each sheet whose header score reaches
 * 22 is accepted and adds its own discipline and theme hits. A chain of guard checks then picks
 * NotBoq, Excluded, NeedsReview or Accepted, and Result appends a visual-theme evidence entry
 * whenever the theme isn't Neutral.
 */
using System.IO;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;

namespace RenriRio.Core.Classification;

public sealed class BoqClassificationEngine
{
    public BoqClassificationResult Classify(PackageFileCandidate file, WorkbookProbeResult probe, PackageMode packageMode)
    {
        var evidence = new List<ClassificationEvidence>();
        // Only the stem is scored, so extension text never counts as vocabulary.
        string stem = Path.GetFileNameWithoutExtension(file.FileName);
        string fileText = TextNormalizer.Normalize(stem);
        // folderText is the whole directory of FullPath, not just the package-relative part, so
        // any parent folder's name can add folder scores.
        string folderText = TextNormalizer.Normalize(Path.GetDirectoryName(file.FullPath));
        // Backslashes become slashes so both separator styles split alike, and empty pieces from
        // doubled or leading separators are dropped.
        var pathSegments = file.RelativePath.Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(segment => TextNormalizer.Normalize(segment).Trim())
            .ToArray();

        // A purpose-name hit only records evidence here; the sheet checks below either confirm it
        // (Excluded) or override it.
        bool nonBoqPurposeName = MepVocabulary.ExcludedFilePurposes.Any(term => TextNormalizer.ContainsPhrase(fileText, term));
        if (nonBoqPurposeName)
        {
            evidence.Add(new ClassificationEvidence("EXCLUDED_PURPOSE_NAME_EVIDENCE", "The file name suggests a non-BOQ purpose; workbook content must confirm the decision.", 0));
        }

        // File-name hits weigh more than folder hits for strong terms (14 vs 5), while short terms
        // weigh 8 vs 7; one strong and one short mechanical term in the name gives 14 + 8 = 22.
        int fileMechanical = Score(fileText, MepVocabulary.MechanicalStrong, 14) + Score(fileText, MepVocabulary.MechanicalShort, 8);
        int fileElectrical = Score(fileText, MepVocabulary.ElectricalStrong, 14) + Score(fileText, MepVocabulary.ElectricalShort, 8);
        int folderMechanical = Score(folderText, MepVocabulary.MechanicalStrong, 5) + Score(folderText, MepVocabulary.MechanicalShort, 7);
        int folderElectrical = Score(folderText, MepVocabulary.ElectricalStrong, 5) + Score(folderText, MepVocabulary.ElectricalShort, 7);
        // Other merges name (12) and folder (4) hits into one score, while mechanical and
        // electrical keep separate file and folder parts for the Core & Shell check below.
        int fileOther = Score(fileText, MepVocabulary.Other, 12) + Score(folderText, MepVocabulary.Other, 4);

        int mechanical = fileMechanical + folderMechanical;
        int electrical = fileElectrical + folderElectrical;

        // Theme scores feed only DecideVisualTheme and never change the discipline or the
        // decision.
        int fileHvac = Score(fileText, MepVocabulary.HvacTheme, 8) + Score(folderText, MepVocabulary.HvacTheme, 3);
        int filePlumbing = Score(fileText, MepVocabulary.PlumbingTheme, 8) + Score(folderText, MepVocabulary.PlumbingTheme, 3);
        int fileElectricalTheme = Score(fileText, MepVocabulary.ElectricalTheme, 8) + Score(folderText, MepVocabulary.ElectricalTheme, 3);
        // Both "ac" and "boq" must be whole path segments, in any position and case;
        // "Tower/AC/BOQ/x.xlsx" qualifies, "ACBOQ/x.xlsx" does not.
        if (pathSegments.Contains("ac", StringComparer.OrdinalIgnoreCase)
            && pathSegments.Contains("boq", StringComparer.OrdinalIgnoreCase))
        {
            // The bonus also lifts folderMechanical, so such a path passes the Core & Shell
            // path-marker check even without vocabulary hits.
            folderMechanical += 18;
            mechanical += 18;
            fileHvac += 18;
            evidence.Add(new ClassificationEvidence("MECHANICAL_AC_BOQ_PATH", "The /AC/BOQ/ package path identifies an air-conditioning BOQ.", 18));
        }

        // The MEP marker adds 6 to both sides, so it never tips mechanical against electrical but
        // can help both reach DecideDiscipline's floor of 7.
        if (TextNormalizer.ContainsPhrase(fileText, "mep")) { mechanical += 6; electrical += 6; evidence.Add(new("MEP_FILE_MARKER", "The file name contains an explicit MEP marker.", 6)); }
        if (fileMechanical > 0) evidence.Add(new("MECHANICAL_FILE_NAME", "Mechanical vocabulary was found in the file name.", fileMechanical));
        if (fileElectrical > 0) evidence.Add(new("ELECTRICAL_FILE_NAME", "Electrical vocabulary was found in the file name.", fileElectrical));

        // Unsupported formats still get a discipline guess from names alone, since no sheet was
        // read.
        if (!probe.IsSupported)
        {
            evidence.Add(new("UNSUPPORTED_FORMAT", probe.FailureReason ?? "The workbook format needs a controlled conversion worker.", 0));
            var unsupportedDiscipline = DecideDiscipline(mechanical, electrical, fileOther);
            var theme = DecideVisualTheme(unsupportedDiscipline, fileHvac, filePlumbing, fileElectricalTheme);
            return Result(unsupportedDiscipline, CandidateDecision.Unsupported, mechanical, electrical, fileOther, 0, [], evidence, theme);
        }
        // A failed probe forces Unknown despite any name evidence, though the theme can still come
        // from name and folder theme hits.
        if (!probe.Succeeded)
        {
            evidence.Add(new("PROBE_FAILED", probe.FailureReason ?? "The workbook could not be inspected safely.", 0));
            var theme = DecideVisualTheme(MepDiscipline.Unknown, fileHvac, filePlumbing, fileElectricalTheme);
            return Result(MepDiscipline.Unknown, CandidateDecision.Failed, mechanical, electrical, fileOther, 0, [], evidence, theme);
        }

        var boqSheets = new List<string>();
        // Case-insensitive so the Contains lookup at the exclusion check matches sheet names
        // regardless of case.
        var structuredSheets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int bestBoqScore = 0;
        bool hasOpposingMepScopeMarker = false;
        foreach (WorkbookSheetProbe sheet in probe.Sheets)
        {
            string name = TextNormalizer.Normalize(sheet.Name);
            string sample = TextNormalizer.Normalize(sheet.SampleText);
            // bestBoqScore keeps the maximum over all sheets, including those below the threshold,
            // so review results still report how close the best sheet came.
            int boqScore = CalculateBoqScore(name, sample);
            if (HasCoreBoqStructure(sample)) structuredSheets.Add(sheet.Name);
            bestBoqScore = Math.Max(bestBoqScore, boqScore);

            // A sheet-name hit weighs 6 and each sample hit 1, so sample text matters only through
            // many hits.
            int sheetMechanical = Score(name, MepVocabulary.MechanicalStrong, 6) + Score(sample, MepVocabulary.MechanicalStrong, 1) + Score(sample, MepVocabulary.MechanicalContent, 1);
            int sheetElectrical = Score(name, MepVocabulary.ElectricalStrong, 6) + Score(sample, MepVocabulary.ElectricalStrong, 1) + Score(sample, MepVocabulary.ElectricalContent, 1);
            int sheetOther = Score(name, MepVocabulary.Other, 6) + Score(sample, MepVocabulary.Other, 1);
            // Strong mechanical or electrical terms on any sheet, even one that misses the BOQ
            // threshold, set this flag; it is consulted only when the discipline lands on a
            // non-MEP value.
            hasOpposingMepScopeMarker |= Score(name, MepVocabulary.MechanicalStrong, 1) > 0 || Score(name, MepVocabulary.ElectricalStrong, 1) > 0
                || Score(sample, MepVocabulary.MechanicalStrong, 1) > 0 || Score(sample, MepVocabulary.ElectricalStrong, 1) > 0;
            // Description plus unit headers alone give 12 + 10 = 22 and pass, while rate plus
            // amount alone give 13 and fail; a BOQ sheet name alone gives 35.
            if (boqScore >= 22)
            {
                boqSheets.Add(sheet.Name);
                mechanical += sheetMechanical; electrical += sheetElectrical; fileOther += sheetOther;
                fileHvac += Score(name, MepVocabulary.HvacTheme, 5) + Score(sample, MepVocabulary.HvacTheme, 1);
                filePlumbing += Score(name, MepVocabulary.PlumbingTheme, 5) + Score(sample, MepVocabulary.PlumbingTheme, 1);
                fileElectricalTheme += Score(name, MepVocabulary.ElectricalTheme, 5) + Score(sample, MepVocabulary.ElectricalTheme, 1);
                evidence.Add(new("BOQ_SHEET", $"Sheet '{sheet.Name}' satisfies the BOQ header/content threshold.", boqScore));
            }
        }

        // The resolver sees the path, file name and the space-joined names of accepted sheets;
        // when it reports a non-MEP lock its discipline replaces the score-based one.
        DisciplineContext context = DisciplineContextResolver.FromSource(
            file.FullPath, file.FileName, string.Join(' ', boqSheets), MepDiscipline.Unknown, MepDiscipline.Unknown);
        var decidedDiscipline = context.IsNonMepLock ? context.Discipline : DecideDiscipline(mechanical, electrical, fileOther);
        var visualTheme = DecideVisualTheme(decidedDiscipline, fileHvac, filePlumbing, fileElectricalTheme);

        if (boqSheets.Count == 0)
        {
            evidence.Add(new("NO_BOQ_SHEET", "No visible sheet reached the BOQ evidence threshold.", 0));
            // When no sheet qualifies, only a fully inspected workbook that is named for another
            // purpose or dominated by other-trade terms is NotBoq; anything else goes to review. &&
            // binds tighter than ||, so the fileOther comparisons group together.
            var onlyNonMep = probe.IsCompleteInspection && (nonBoqPurposeName || fileOther > fileMechanical && fileOther > fileElectrical);
            return Result(decidedDiscipline, onlyNonMep ? CandidateDecision.NotBoq : CandidateDecision.NeedsReview, mechanical, electrical, fileOther, bestBoqScore, [], evidence, visualTheme);
        }

        // An excluded-purpose name wins only after complete inspection and only if no accepted
        // sheet has description, unit and quantity headers together; one such structured sheet
        // lets the file continue.
        if (nonBoqPurposeName && probe.IsCompleteInspection
            && !boqSheets.Any(structuredSheets.Contains))
        {
            evidence.Add(new("NON_BOQ_DOCUMENT_CONFIRMED", "The explicit non-BOQ filename was not contradicted by Description + Unit + Quantity table structure.", 0));
            // The reported other score is raised to at least 20 to match the Other discipline
            // returned here.
            return Result(MepDiscipline.Other, CandidateDecision.Excluded, mechanical, electrical, Math.Max(fileOther, 20), bestBoqScore, [], evidence, DisciplineTheme.Neutral);
        }

        // These results pass no theme, so the default Neutral applies and no theme evidence is
        // added.
        if (decidedDiscipline is MepDiscipline.Other or MepDiscipline.Civil or MepDiscipline.Architectural or MepDiscipline.Structural)
        {
            // Partial inspection or any strong MEP term anywhere in the workbook turns the
            // exclusion into review with the discipline reset to Unknown.
            if (!probe.IsCompleteInspection || hasOpposingMepScopeMarker)
            {
                evidence.Add(new("BOUNDED_SCOPE_REVIEW", "Unseen sections or conflicting MEP scope evidence require source-section inspection before routing.", 0));
                return Result(MepDiscipline.Unknown, CandidateDecision.NeedsReview, mechanical, electrical, fileOther, bestBoqScore, boqSheets, evidence);
            }

            evidence.Add(new("NON_MEP_CONTENT", "Civil, architectural, or structural evidence dominates the accepted BOQ sheets.", 0));
            return Result(decidedDiscipline, CandidateDecision.Excluded, mechanical, electrical, fileOther, bestBoqScore, boqSheets, evidence);
        }

        var discipline = decidedDiscipline;
        if (discipline == MepDiscipline.Unknown)
        {
            evidence.Add(new("AMBIGUOUS_DISCIPLINE", "The workbook looks like a BOQ but the MEP discipline is not reliable.", 0));
            return Result(discipline, CandidateDecision.NeedsReview, mechanical, electrical, fileOther, bestBoqScore, boqSheets, evidence, visualTheme);
        }

        // Sheet content alone can't accept a file in this mode: at least one of the four name or
        // folder scores must be positive, and the MEP marker bonus doesn't count because it only
        // raises the totals.
        if (packageMode == PackageMode.CoreAndShell
            && fileMechanical == 0
            && fileElectrical == 0
            && folderMechanical == 0
            && folderElectrical == 0)
        {
            evidence.Add(new("CORE_SHELL_PATH_REVIEW", "Core & Shell mode requires a reliable MEP marker in the file or folder path.", 0));
            return Result(discipline, CandidateDecision.NeedsReview, mechanical, electrical, fileOther, bestBoqScore, boqSheets, evidence, visualTheme);
        }

        if (nonBoqPurposeName)
        {
            evidence.Add(new("BOQ_CONTENT_OVERRIDES_FILENAME", "Visible measurable BOQ content overrides the misleading non-BOQ filename evidence.", 0));
        }

        evidence.Add(new("ACCEPTED_MEP_BOQ", $"Accepted as {discipline} MEP BOQ content.", 0));
        return Result(discipline, CandidateDecision.Accepted, mechanical, electrical, fileOther, bestBoqScore, boqSheets, evidence, visualTheme);
    }

    /// <summary>
    /// All three header kinds must appear in the same sample; rate and amount headers are not
    /// required.
    /// </summary>
    private static bool HasCoreBoqStructure(string sample)
        => MepVocabulary.DescriptionHeaders.Any(term => TextNormalizer.ContainsPhrase(sample, term))
           && MepVocabulary.UnitHeaders.Any(term => TextNormalizer.ContainsPhrase(sample, term))
           && MepVocabulary.QuantityHeaders.Any(term => TextNormalizer.ContainsPhrase(sample, term));

    /// <summary>
    /// Each list adds its weight once however many of its terms hit, so the score ranges from 0 to
    /// 35 + 12 + 10 + 10 + 8 + 5 = 80.
    /// </summary>
    private static int CalculateBoqScore(string sheetName, string sample)
    {
        int score = 0;
        if (MepVocabulary.BoqNames.Any(term => TextNormalizer.ContainsPhrase(sheetName, term))) score += 35;
        if (MepVocabulary.DescriptionHeaders.Any(term => TextNormalizer.ContainsPhrase(sample, term))) score += 12;
        if (MepVocabulary.UnitHeaders.Any(term => TextNormalizer.ContainsPhrase(sample, term))) score += 10;
        if (MepVocabulary.QuantityHeaders.Any(term => TextNormalizer.ContainsPhrase(sample, term))) score += 10;
        if (MepVocabulary.RateHeaders.Any(term => TextNormalizer.ContainsPhrase(sample, term))) score += 8;
        if (MepVocabulary.AmountHeaders.Any(term => TextNormalizer.ContainsPhrase(sample, term))) score += 5;
        return score;
    }

    /// <summary>
    /// Checks run in order and the first match wins. Mechanical 10, electrical 8 differ by 2, so
    /// Mixed; mechanical 12, electrical 8 differ by 4 and give Mechanical; mechanical 12,
    /// electrical 7, other 13 fail every earlier rule (12 &lt; 13) and fall to the final Mixed.
    /// </summary>
    private static MepDiscipline DecideDiscipline(int mechanical, int electrical, int other)
    {
        if (other >= 8 && other >= mechanical + 3 && other >= electrical + 3) return MepDiscipline.Other;
        if (mechanical >= 7 && electrical >= 7 && Math.Abs(mechanical - electrical) < 3) return MepDiscipline.Mixed;
        if (mechanical >= 7 && mechanical >= electrical + 3 && mechanical >= other) return MepDiscipline.Mechanical;
        if (electrical >= 7 && electrical >= mechanical + 3 && electrical >= other) return MepDiscipline.Electrical;
        if (mechanical >= 7 && electrical >= 7) return MepDiscipline.Mixed;
        return MepDiscipline.Unknown;
    }

    /// <summary>
    /// Other, Electrical and Mixed disciplines fix the theme; otherwise a theme needs at least 3
    /// and a lead of 2 over both others. Hvac 8, plumbing 3, electrical 0 gives HvacMechanical;
    /// with no clear lead Mechanical still maps to HvacMechanical and everything else to Neutral.
    /// </summary>
    private static DisciplineTheme DecideVisualTheme(MepDiscipline discipline, int hvac, int plumbing, int electrical)
    {
        if (discipline == MepDiscipline.Other) return DisciplineTheme.Neutral;
        if (discipline == MepDiscipline.Electrical) return DisciplineTheme.Electrical;
        if (discipline == MepDiscipline.Mixed) return DisciplineTheme.MixedMep;
        if (plumbing >= 3 && plumbing >= hvac + 2 && plumbing >= electrical + 2) return DisciplineTheme.Plumbing;
        if (hvac >= 3 && hvac >= plumbing + 2 && hvac >= electrical + 2) return DisciplineTheme.HvacMechanical;
        if (electrical >= 3 && electrical >= hvac + 2 && electrical >= plumbing + 2) return DisciplineTheme.Electrical;
        if (hvac >= 3 && plumbing >= 3) return DisciplineTheme.MixedMep;
        return discipline == MepDiscipline.Mechanical ? DisciplineTheme.HvacMechanical : DisciplineTheme.Neutral;
    }

    /// <summary>
    /// The count of phrase hits reported by CountPhraseHits, multiplied by the weight.
    /// </summary>
    private static int Score(string normalizedText, IEnumerable<string> terms, int weight)
        => TextNormalizer.CountPhraseHits(normalizedText, terms) * weight;

    /// <summary>
    /// A Neutral theme passes the evidence through unchanged; otherwise the list is copied with
    /// ToList and one theme entry is appended, so the caller's list is left as it was.
    /// </summary>
    private static BoqClassificationResult Result(MepDiscipline discipline, CandidateDecision decision, int mechanical, int electrical, int other, int boq, IReadOnlyList<string> sheets, IReadOnlyList<ClassificationEvidence> evidence, DisciplineTheme visualTheme = DisciplineTheme.Neutral)
    {
        if (visualTheme == DisciplineTheme.Neutral)
        {
            return new BoqClassificationResult(discipline, decision, mechanical, electrical, other, boq, sheets, evidence);
        }

        var expandedEvidence = evidence.ToList();
        // The default arm covers MixedMep and any other non-Neutral theme value.
        string evidenceType = visualTheme switch
        {
            DisciplineTheme.HvacMechanical => "VISUAL_THEME_HVAC",
            DisciplineTheme.Plumbing => "VISUAL_THEME_PLUMBING",
            DisciplineTheme.Electrical => "VISUAL_THEME_ELECTRICAL",
            _ => "VISUAL_THEME_MIXED_MEP"
        };
        string evidenceMessage = visualTheme switch
        {
            DisciplineTheme.HvacMechanical => "Automatic workspace theme: HVAC / Mechanical.",
            DisciplineTheme.Plumbing => "Automatic workspace theme: Plumbing / Water Systems.",
            DisciplineTheme.Electrical => "Automatic workspace theme: Electrical / Power & ELV.",
            _ => "Automatic workspace theme: Mixed MEP."
        };
        expandedEvidence.Add(new(evidenceType, evidenceMessage, 0));

        return new BoqClassificationResult(discipline, decision, mechanical, electrical, other, boq, sheets, expandedEvidence);
    }
}
