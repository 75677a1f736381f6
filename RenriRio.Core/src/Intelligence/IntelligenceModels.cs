/*
 * Small enums that tag MEP terminology by domain, language and evidence strength, and record which
 * text source a string came from, how confident a family match is, and the source file format.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenriRio.Core.Intelligence;

public enum MepTerminologyDomain { MepContainer, Mechanical, Electrical }
public enum MepTextSourceKind { Text, Path, FileName, SheetName, Section, Description }
public enum MepTermLanguage { Neutral, English, Arabic }
public enum MepEvidenceStrength { Container, Supporting, Strong }
public enum MepFamilyConfidence { High, Medium, Low }

public enum MepSourceFormat { Xlsx, Pdf, Other }
