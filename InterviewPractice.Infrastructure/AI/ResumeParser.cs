using System.Text;
using DocumentFormat.OpenXml.Packaging;
using InterviewPractice.Core.Exceptions;
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Models;
using InterviewPractice.Core.Services;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace InterviewPractice.Infrastructure.AI;

/// <summary>
/// Reads the text of a PDF or Word resume, cleaned and cut to a size the prompts can carry.
/// </summary>
public sealed class ResumeParser : IResumeParser
{
    public const int MaxCharacters = 20_000;

    public Task<ResumeProfile> ParseAsync(string filePath, CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            var extension = Path.GetExtension(filePath).ToLowerInvariant();
            if (extension is not (".pdf" or ".docx"))
                throw new InterviewPracticeException("Please choose a PDF or Word (.docx) resume.");

            string raw;
            try
            {
                raw = extension == ".pdf" ? ReadPdf(filePath) : ReadDocx(filePath);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                throw new InterviewPracticeException("The resume could not be read. Check that the file opens and is not password protected.", exception);
            }

            var text = ResumeTextCleaner.Clean(raw);
            if (text.Length == 0)
                throw new InterviewPracticeException("No text was found in the resume. A scanned document needs a text version.");

            return new ResumeProfile
            {
                FileName = Path.GetFileName(filePath),
                ExtractedText = PromptComposer.Truncate(text, MaxCharacters),
                UpdatedAt = DateTimeOffset.UtcNow,
                WasTruncated = text.Length > MaxCharacters
            };
        }, cancellationToken);

    private static string ReadPdf(string path)
    {
        using var document = PdfDocument.Open(path);
        var text = new StringBuilder();
        foreach (var page in document.GetPages()) text.AppendLine(ContentOrderTextExtractor.GetText(page));
        return text.ToString();
    }

    private static string ReadDocx(string path)
    {
        using var document = WordprocessingDocument.Open(path, false);
        var body = document.MainDocumentPart?.Document?.Body;
        if (body is null) return "";
        return string.Join('\n', body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().Select(paragraph => paragraph.InnerText));
    }
}
