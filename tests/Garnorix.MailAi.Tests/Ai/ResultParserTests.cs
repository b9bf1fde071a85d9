/*
 * Checks that ResultParser turns a model's free-form answer into typed classification, task and
 * tone results. It must find the JSON inside prose or a code fence and normalise codes and values.
 * When the answer is not a usable result, it must throw AiResultException with the code
 * PROVIDER_MALFORMED_RESPONSE.
 */
using Garnorix.MailAi.Ai;
using Garnorix.MailAi.Domain.Ai;

namespace Garnorix.MailAi.Tests.Ai;

public sealed class ResultParserTests
{
    /// <summary>
    /// In the first row a confidence of 1.4 comes back as 1.0, so confidence is capped at 1. In the
    /// second row a mixed-case category code is accepted, and a missing confidence reads as 0.0.
    /// </summary>
    [Theory]
    [InlineData("{\"category\":\"issue_request\",\"priority\":\"critical\",\"confidence\":1.4,\"reason\":\"Awaria.\"}", MessageCategory.IssueRequest, MessagePriority.Critical, 1.0)]
    [InlineData("```json\n{\"category\": \"Quotation_Inquiry\", \"priority\": \"low\"}\n```", MessageCategory.QuotationInquiry, MessagePriority.Low, 0.0)]
    public void ParseClassification_ReadsCodesAroundFences(string text, MessageCategory category, MessagePriority priority, double confidence)
    {
        var result = ResultParser.ParseClassification(text);

        Assert.Equal((category, priority, confidence), (result.Category, result.Priority, result.Confidence));
    }

    [Fact]
    public void ParseTasks_KeepsLabelledActions_WithTheirDates()
    {
        var tasks = ResultParser.ParseTasks("""
            Oto zadania: {"actions":[{"label":"Zapłacić fakturę","date":"2025-03-15","confidence":0.8},
            {"label":"Potwierdzić odbiór","date":"w piątek"},{"label":" "}]}
            """);

        // The second action keeps a null DueDate because its date is not an ISO date. The third
        // action, whose label is blank, is dropped. Confidence is not compared.
        Assert.Equal(
            [("Zapłacić fakturę", (DateOnly?)new DateOnly(2025, 3, 15)), ("Potwierdzić odbiór", null)],
            tasks.Select(t => (t.Title, t.DueDate)));
    }

    [Fact]
    public void ParseToneIntent_ReadsBothFields()
    {
        var result = ResultParser.ParseToneIntent("{\"tone\":\"Uprzejmy\",\"intent\":\"prośba o zapłatę\"}");

        // Tone comes back lower-cased, while intent keeps its original case.
        Assert.Equal(("uprzejmy", "prośba o zapłatę"), (result.Tone, result.Intent));
    }

    /// <summary>
    /// These rows are plain prose with no JSON, an unknown category code, an object with an empty
    /// tasks array but no actions, and an empty tone. Each must be refused rather than turned into
    /// a default result.
    /// </summary>
    [Theory]
    [InlineData("classification", "To jest faktura.")]
    [InlineData("classification", "{\"category\":\"lottery\",\"priority\":\"low\"}")]
    [InlineData("tasks", "{\"tasks\":[]}")]
    [InlineData("tone", "{\"tone\":\"\",\"intent\":\"informacja\"}")]
    public void Parse_RefusesAnswersThatAreNotTheResult(string kind, string text)
    {
        Action parse = kind switch
        {
            "classification" => () => ResultParser.ParseClassification(text),
            "tasks" => () => ResultParser.ParseTasks(text),
            _ => () => ResultParser.ParseToneIntent(text),
        };

        Assert.Equal("PROVIDER_MALFORMED_RESPONSE", Assert.Throws<AiResultException>(parse).Code);
    }
}
