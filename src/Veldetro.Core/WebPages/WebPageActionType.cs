/*
 * Kinds of page button; PdfOffer.IsPdf treats both PDF kinds alike.
 */
namespace Veldetro.Core.WebPages;

public enum WebPageActionType
{
    Link,
    DownloadSheetMusicPdf,
    DownloadReferencePdf,
    DownloadMidi,
}
