/*
 * Declares immutable positional records for server details, asset references, speaking papers that
 * bundle page and instruction assets, an exam type choice, and score reports built from
 * per-criterion entries.
 */
using System;
using System.Collections.Generic;

namespace ExamSystem.Contracts;

public record ServerInfoDto(string ServerName, string PublicAddress, string AuthMode, DateTimeOffset ServerTime, string Version);
public record AssetRefDto(string Sha256, long Length, string MediaType, string Extension);
/// <summary>
/// FinishedAt is optional and defaults to null when a caller leaves it out.
/// </summary>
public record SpeakingPaperDto(string ExamCode, string ExamName, string Language, string Mode, string PaperCode, int TimeAllowMin, IReadOnlyList<AssetRefDto> Pages, AssetRefDto Instruction, DateTimeOffset? FinishedAt = null);
public record ExamTypeChoiceDto(string ExamType);

public record ReportCriterionDto(string Key, string Title, string Description, string SubDescription, decimal MaxMark, decimal WeightedScore, decimal SubWeightedScore);
public record ReportExamDto(string Mode, decimal TotalWeightedScore, IReadOnlyList<ReportCriterionDto> Criteria);
