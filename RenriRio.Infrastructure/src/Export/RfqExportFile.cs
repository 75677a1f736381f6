/*
 * Immutable record describing one exported file: archive record, source, relative path, SHA-256
 * hash string and attachment flag.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using ExcelDataReader;
using RenriRio.Core.Procurement;

namespace RenriRio.Infrastructure.Export;

public sealed record RfqExportFile(RfqArchiveRecord Record, string Source, string RelativePath, string Sha256, bool Attachment);
