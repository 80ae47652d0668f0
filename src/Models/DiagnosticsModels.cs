/*
 * Immutable records for a diagnostics view: a refresh time, four lists of label and value rows,
 * and an optional auto-off interval in seconds.
 */
using System;
using System.Collections.Generic;

namespace BriroLia.Models;

public sealed record DiagnosticRow(string Label, string Value);

public sealed record DiagnosticsSnapshot(
    DateTimeOffset RefreshedAt,
    IReadOnlyList<DiagnosticRow> Connection,
    IReadOnlyList<DiagnosticRow> Identity,
    IReadOnlyList<DiagnosticRow> Status,
    IReadOnlyList<DiagnosticRow> Raw,
    int? AutoOffIntervalSeconds);
