/*
 * Checks ResumeParser on real PDF and Word files written at test time with PdfPig and the Open XML
 * SDK. Text is extracted and its whitespace tidied, and long text is cut and flagged. Files of
 * another type, unreadable files and files with no text are refused with user-facing messages.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using InterviewPractice.Core.Exceptions;
using InterviewPractice.Infrastructure.AI;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using PageSize = UglyToad.PdfPig.Content.PageSize;

namespace InterviewPractice.Tests.Infrastructure;

public sealed class ResumeParserTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test writes into its own temp folder and
    /// the fixed file names never collide.
    /// </summary>
    private readonly string _folder = StandInFixture.TempPaths().Root;

    private string Pdf(params string[] lines)
    {
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(PageSize.A4);
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // Each line is drawn in 12-point Helvetica, 20 points below the last, starting at y 780 on
        // an A4 page.
        for (var index = 0; index < lines.Length; index++) page.AddText(lines[index], 12, new PdfPoint(40, 780 - index * 20), font);
        var path = Path.Combine(_folder, "resume.pdf");
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    private string Docx(params string[] paragraphs)
    {
        var path = Path.Combine(_folder, "resume.docx");
        using (var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
        {
            // Space Preserve keeps leading, trailing and repeated spaces in the saved file, so
            // they reach the parser and its tidying is really tested.
            document.AddMainDocumentPart().Document = new Document(new Body(paragraphs.Select(text => new Paragraph(new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve })))));
        }

        return path;
    }

    [Fact]
    public async Task Pdf_and_docx_resumes_become_clean_text()
    {
        var pdf = await new ResumeParser().ParseAsync(Pdf("Sam Lee", "Backend engineer"));
        Assert.Contains("Sam Lee", pdf.ExtractedText);
        Assert.Contains("Backend engineer", pdf.ExtractedText);
        Assert.Equal(("resume.pdf", false), (pdf.FileName, pdf.WasTruncated));

        // Runs of spaces collapse to one, each paragraph is trimmed, empty paragraphs are dropped,
        // and paragraphs are joined with "\n".
        var docx = await new ResumeParser().ParseAsync(Docx("  Sam   Lee ", "", "Backend engineer"));
        Assert.Equal("Sam Lee\nBackend engineer", docx.ExtractedText);
    }

    [Fact]
    public async Task A_long_resume_is_cut_and_marked()
    {
        // 3000 paragraphs of about 30 characters each give text long enough to be cut.
        var docx = await new ResumeParser().ParseAsync(Docx(Enumerable.Range(0, 3000).Select(index => $"Project {index} shipped a service.").ToArray()));
        Assert.True(docx.WasTruncated);
        // The cut drops the space it may land on.
        Assert.InRange(docx.ExtractedText.Length, ResumeParser.MaxCharacters - 1, ResumeParser.MaxCharacters);
    }

    [Fact]
    public async Task Other_empty_or_broken_files_are_refused_with_a_message()
    {
        var text = Path.Combine(_folder, "resume.txt");
        File.WriteAllText(text, "Sam Lee");
        // A .txt file is refused by type and a .pdf that is not a PDF fails to open. A document
        // holding only a space yields no text.
        Assert.Contains("PDF or Word", (await Assert.ThrowsAsync<InterviewPracticeException>(() => new ResumeParser().ParseAsync(text))).Message);

        var broken = Path.Combine(_folder, "broken.pdf");
        File.WriteAllText(broken, "not a pdf");
        Assert.Contains("could not be read", (await Assert.ThrowsAsync<InterviewPracticeException>(() => new ResumeParser().ParseAsync(broken))).Message);

        Assert.Contains("No text", (await Assert.ThrowsAsync<InterviewPracticeException>(() => new ResumeParser().ParseAsync(Docx(" ")))).Message);
    }
}
