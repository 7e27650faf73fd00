// Stands in for Microsoft Word: the enumerations of its interop assembly that
// the report generator names, with only the values it uses.
namespace Microsoft.Office.Interop.Word
{
    public enum WdColor { wdColorBlue = 16711680, wdColorWhite = 16777215 }

    public enum WdSaveOptions { wdDoNotSaveChanges }

    public enum WdOriginalFormat { wdWordDocument, wdOriginalDocumentFormat }

    public enum WdOpenFormat { wdOpenFormatXMLTemplate }

    /// <summary>
    /// wdFormatXMLDocument is 1 here, 12 in Word.
    /// </summary>
    public enum WdSaveFormat { wdFormatDocument, wdFormatXMLDocument, wdFormatXMLTemplate }

    public enum WdViewType { wdPrintView }

    public enum WdFieldType { wdFieldFormTextInput }

    public enum WdUnderline { wdUnderlineNone, wdUnderlineSingle, wdUnderlineDouble }

    public enum WdStyleType { wdStyleTypeParagraph, wdStyleTypeParagraphOnly, wdStyleTypeLinked }

    /// <summary>
    /// Start is 0 and end 1 here; Word has wdCollapseStart 1, wdCollapseEnd 0.
    /// </summary>
    public enum WdCollapseDirection { wdCollapseStart, wdCollapseEnd }

    public enum WdUnits { wdCharacter }

    public enum WdParagraphAlignment { wdAlignParagraphLeft, wdAlignParagraphCenter, wdAlignParagraphRight, wdAlignParagraphJustify }

    public enum WdListNumberStyle { wdListNumberStyleArabic, wdListNumberStyleUppercaseLetter, wdListNumberStyleLowercaseLetter, wdListNumberStyleBullet }

    public enum WdListLevelAlignment { wdListLevelAlignLeft }

    public enum WdTrailingCharacter { wdTrailingTab }

    public enum WdListApplyTo { wdListApplyToWholeList }

    public enum WdDefaultListBehavior { wdWord10ListBehavior }
}
