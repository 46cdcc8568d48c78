using System;

namespace Oblatix.ManicTime.Shared.ManicTimeGrammar.QueryEvaluation;

public interface IQueryEvaluationService
{
    bool IsMatch(string query, string text);
}

/// <summary>A query matches a text that contains it, ignoring case.</summary>
public class QueryEvaluationService : IQueryEvaluationService
{
    /// <summary>
    /// A blank query never matches. The query is trimmed but the text is not, so " word " matches
    /// "Keyword".
    /// </summary>
    public bool IsMatch(string query, string text)
        => !string.IsNullOrWhiteSpace(query) && text != null && text.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase);
}
