/*
 * Attaches AI-provenance marks to clipboard text and exported files, and keeps an append-only JSON
 * Lines log of export attempts. For the clipboard it appends a visible English or German label,
 * builds an HTML version with a footer and serializes metadata as JSON. For exports it picks a
 * handler by file extension: DOCX, PNG and WAV get embedded metadata written into a temporary copy
 * that replaces the original only when marking succeeds, while PDFs are only checked for the
 * generation ID. Each export that is not cancelled is then logged, and a semaphore serializes the
 * log appends.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Linq;
using NorraVio.Models;

namespace NorraVio.WinUI.Services.Provenance;

public sealed class AiContentProvenanceService : IAiContentProvenanceService
{
    public const string ClipboardMetadataFormat = "application/vnd.solderenassistant.provenance+json";
    private readonly string _eventLogPath;
    /// <summary>
    /// Count of one means only one append to the log file runs at a time within this instance.
    /// </summary>
    private readonly SemaphoreSlim _logLock = new(1, 1);
    public AiContentProvenanceService(string? eventLogPath=null){_eventLogPath=eventLogPath??Path.Combine(ApplicationDataPaths.ProvenanceDirectory,"events.jsonl");}
    /// <summary>
    /// Blank strings become null and the rest are trimmed. Unknown origin always gets Guid.Empty,
    /// even when a generationId is passed. Other origins keep the given ID or get a new one.
    /// </summary>
    public AiContentProvenance CreateProvenance(AiContentOrigin origin,string contentType,string?modelId=null,string?sourceCapability=null,Guid?generationId=null,DateTimeOffset?createdAt=null)
        =>new(){Origin=origin,ContentType=Clean(contentType)!,ModelId=Clean(modelId),SourceCapability=Clean(sourceCapability),GenerationId=origin==AiContentOrigin.Unknown?Guid.Empty:generationId??Guid.NewGuid(),CreatedAt=createdAt??DateTimeOffset.UtcNow};
    public AiContentProvenance ResolveProvenance(AiContentProvenance?provenance,string?contentType=null)=>provenance??AiContentProvenance.Unknown(contentType);
    /// <summary>
    /// Returns text, HTML, metadata and a marked flag. Non-AI content keeps its text unchanged,
    /// gets an HTML div without footer and empty metadata. A language of "de" in any case selects
    /// the German label, and any AI origin other than AiAssisted is labelled as generated.
    /// </summary>
    public AiClipboardContent ApplyClipboardMarking(string content,AiContentProvenance provenance,string?language=null)
    {
        ArgumentNullException.ThrowIfNull(content);
        // A null provenance falls back to the unknown provenance with content type "Text".
        var value=ResolveProvenance(provenance,"Text");
        if(!value.IsAiContent)return new(content,Html(content,null),string.Empty,false);
        var german=string.Equals(language,"de",StringComparison.OrdinalIgnoreCase);
        var label=value.Origin==AiContentOrigin.AiAssisted?german?"KI-unterstützter Inhalt · NorraVio":"AI-assisted content · NorraVio":german?"KI-generierter Inhalt · NorraVio":"AI-generated content · NorraVio";
        var origin=value.Origin==AiContentOrigin.AiAssisted?"assisted":"generated";
        var metadata=JsonSerializer.Serialize(new{origin=value.Origin.ToString(),generator=value.Generator,generationId=value.GenerationId,generatedAt=value.CreatedAt,contentType=value.ContentType,sourceCapability=value.SourceCapability},JsonOptions);
        // The label follows a blank line, so "Hi" becomes "Hi", two newlines, then the label.
        return new(content+Environment.NewLine+Environment.NewLine+label,Html(content,label,origin),metadata,true);
    }
    /// <summary>
    /// The extension match is case-insensitive, so ".PNG" is handled like ".png". Non-AI content is
    /// never touched but is still logged with method "None".
    /// </summary>
    public async Task<AiProvenanceMarkingResult> ApplyExportMarkingAsync(string filePath,AiContentProvenance provenance,string exportMethod,CancellationToken cancellationToken=default)
    {
        var value=ResolveProvenance(provenance);AiProvenanceMarkingResult result;
        if(!value.IsAiContent)result=new(false,"None","Content origin is not AI.");
        else
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                result=Path.GetExtension(filePath).ToLowerInvariant() switch
                {
                    ".docx"=>ApplyAtomically(filePath,temporaryPath=>ApplyDocx(temporaryPath,value)),
                    ".png"=>ApplyAtomically(filePath,temporaryPath=>ApplyPng(temporaryPath,value)),
                    ".wav"=>ApplyAtomically(filePath,temporaryPath=>ApplyWave(temporaryPath,value)),
                    ".pdf"=>VerifyPdf(filePath,value),
                    _=>new(false,"Unsupported","UnsupportedFormat")
                };
            }
            catch(OperationCanceledException)when(cancellationToken.IsCancellationRequested){throw;}
            catch(Exception error){result=new(false,"Failed",error.GetType().Name);}
        }
        await TryLogAsync(value,exportMethod,result,cancellationToken);return result;
    }
    /// <summary>
    /// Waiting happens before the try so Release runs only after the semaphore was acquired. Each
    /// event is one line: timestamp in round-trip "O" format, GUID in hyphenated "D" form, and the
    /// failure reason reduced to a fixed code.
    /// </summary>
    public async Task RecordProvenanceEventAsync(AiProvenanceEvent provenanceEvent,CancellationToken cancellationToken=default)
    {await _logLock.WaitAsync(cancellationToken);try{Directory.CreateDirectory(Path.GetDirectoryName(_eventLogPath)!);await File.AppendAllTextAsync(_eventLogPath,JsonSerializer.Serialize(new{timestamp=provenanceEvent.Timestamp.ToString("O"),contentOrigin=provenanceEvent.ContentOrigin.ToString(),contentType=provenanceEvent.ContentType,capability=provenanceEvent.Capability,exportMethod=provenanceEvent.ExportMethod,generationId=provenanceEvent.GenerationId.ToString("D"),markingMethod=provenanceEvent.MarkingMethod,markingApplied=provenanceEvent.MarkingApplied,failureReason=SanitizeFailureReason(provenanceEvent.FailureReason)})+Environment.NewLine,Encoding.UTF8,cancellationToken);}finally{_logLock.Release();}
    }
    /// <summary>
    /// Builds a single-line XMP element tree. Boolean ToString gives "True", so it is lower-cased
    /// to "true"/"false", and createdAt is converted to UTC first.
    /// </summary>
    public string CreatePdfXmp(AiContentProvenance provenance)
    {
        XNamespace x="adobe:ns:meta/",rdf="http://www.w3.org/1999/02/22-rdf-syntax-ns#",taa="https://norravio.local/ns/provenance/1.0/";
        return new XDocument(new XElement(x+"xmpmeta",new XElement(rdf+"RDF",new XElement(rdf+"Description",new XAttribute(rdf+"about",""),new XAttribute(XNamespace.Xmlns+"taa",taa),new XAttribute(taa+"aiGenerated",provenance.IsAiContent.ToString().ToLowerInvariant()),new XAttribute(taa+"origin",provenance.Origin.ToString()),new XAttribute(taa+"generator",provenance.Generator),new XAttribute(taa+"generationId",provenance.GenerationId.ToString("D")),new XAttribute(taa+"createdAt",provenance.CreatedAt.ToUniversalTime().ToString("O")))))).ToString(SaveOptions.DisableFormatting);
    }
    /// <summary>
    /// Log failures are swallowed so they never change the marking result, unless the token was
    /// cancelled, in which case the exception propagates.
    /// </summary>
    private async Task TryLogAsync(AiContentProvenance value,string exportMethod,AiProvenanceMarkingResult result,CancellationToken token)
    {try{await RecordProvenanceEventAsync(new(){GenerationId=value.GenerationId,ContentOrigin=value.Origin,ContentType=value.ContentType,Capability=value.SourceCapability,ExportMethod=Clean(exportMethod)??string.Empty,MarkingMethod=result.Method,MarkingApplied=result.Applied,FailureReason=result.FailureReason},token);}catch(Exception)when(!token.IsCancellationRequested){}}
    /// <summary>
    /// The writer edits a copy, and the target is overwritten only if the result says Applied. On a
    /// failed result or an exception the original stays untouched, and the finally block removes
    /// any leftover copy.
    /// </summary>
    private static AiProvenanceMarkingResult ApplyAtomically(string path,Func<string,AiProvenanceMarkingResult> writer)
    {
        var targetPath=Path.GetFullPath(path);
        var directory=Path.GetDirectoryName(targetPath)??throw new InvalidDataException("ExportDirectoryInvalid");
        // For "report.docx" this gives ".report.docx.", 32 hex digits, then ".provenance.tmp", in
        // the same directory so the final move stays on the same volume.
        var temporaryPath=Path.Combine(directory,$".{Path.GetFileName(targetPath)}.{Guid.NewGuid():N}.provenance.tmp");
        try
        {
            File.Copy(targetPath,temporaryPath,overwrite:false);
            var result=writer(temporaryPath);
            if(!result.Applied)return result;
            File.Move(temporaryPath,targetPath,overwrite:true);
            return result;
        }
        finally{try{if(File.Exists(temporaryPath))File.Delete(temporaryPath);}catch{}}
    }
    /// <summary>
    /// Maps free text to fixed codes, checked in order with the first match winning. "IOException"
    /// is kept as is, "Content origin is not AI." gives ContentOriginNotAi, and "PNG IEND chunk is
    /// missing." gives InvalidContainer because it contains "chunk". Exception-like names longer
    /// than 100 characters become MetadataWriteFailed.
    /// </summary>
    private static string? SanitizeFailureReason(string? value)
        {
            if(string.IsNullOrWhiteSpace(value))return null;
            var reason=value.Trim();
            if(reason.EndsWith("Exception",StringComparison.Ordinal)&&reason.All(character=>char.IsLetterOrDigit(character)||character is '.'or'_'))return reason.Length<=100?reason:"MetadataWriteFailed";
            if(reason.Contains("not AI",StringComparison.OrdinalIgnoreCase))return "ContentOriginNotAi";
            if(reason.Contains("Unsupported",StringComparison.OrdinalIgnoreCase))return "UnsupportedFormat";
            if(reason.Contains("XMP",StringComparison.OrdinalIgnoreCase))return "MetadataVerificationFailed";
            if(reason.Contains("signature",StringComparison.OrdinalIgnoreCase)||reason.Contains("header",StringComparison.OrdinalIgnoreCase)||reason.Contains("chunk",StringComparison.OrdinalIgnoreCase))return "InvalidContainer";
            return "MetadataWriteFailed";
        }
    /// <summary>
    /// Rewrites the whole custom-properties part, then makes sure the content-type override and the
    /// package relationship for it exist. Both are added only when missing, so marking the same
    /// file twice adds no duplicates.
    /// </summary>
    private static AiProvenanceMarkingResult ApplyDocx(string path,AiContentProvenance value)
    {using var archive=ZipFile.Open(path,ZipArchiveMode.Update);
        archive.GetEntry("docProps/custom.xml")?.Delete();
        using(var writer=new StreamWriter(archive.CreateEntry("docProps/custom.xml",CompressionLevel.Optimal).Open(),new UTF8Encoding(false))) writer.Write(DocxProperties(value));
        UpdateXmlEntry(archive,"[Content_Types].xml",document=>{
            XNamespace ns="http://schemas.openxmlformats.org/package/2006/content-types";
            if(!document.Root!.Elements(ns+"Override").Any(e=>(string?)e.Attribute("PartName")=="/docProps/custom.xml")) document.Root.Add(new XElement(ns+"Override",new XAttribute("PartName","/docProps/custom.xml"),new XAttribute("ContentType","application/vnd.openxmlformats-officedocument.custom-properties+xml")));});
        UpdateXmlEntry(archive,"_rels/.rels",document=>{
            XNamespace ns="http://schemas.openxmlformats.org/package/2006/relationships";
            // An existing custom-properties relationship of this type is kept whatever its target,
            // and no second one is added.
            if(!document.Root!.Elements(ns+"Relationship").Any(e=>(string?)e.Attribute("Type")=="http://schemas.openxmlformats.org/officeDocument/2006/relationships/custom-properties")) document.Root.Add(new XElement(ns+"Relationship",new XAttribute("Id","rIdAiProvenance"),new XAttribute("Type","http://schemas.openxmlformats.org/officeDocument/2006/relationships/custom-properties"),new XAttribute("Target","docProps/custom.xml")));});
        return new(true,"OpenXML custom properties");}
    /// <summary>
    /// Writes five text properties with pid values 2 to 6, all sharing one fmtid.
    /// </summary>
    private static string DocxProperties(AiContentProvenance value)
    {XNamespace cp="http://schemas.openxmlformats.org/officeDocument/2006/custom-properties";XNamespace vt="http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes";
        var values=new[]{("AI content","true"),("AI content origin",value.Origin.ToString()),("Generator",value.Generator),("Generation ID",value.GenerationId.ToString("D")),("Generated at",value.CreatedAt.ToUniversalTime().ToString("O"))};
        return new XDocument(new XElement(cp+"Properties",new XAttribute(XNamespace.Xmlns+"vt",vt),values.Select((item,i)=>new XElement(cp+"property",new XAttribute("fmtid","{D5CDD505-2E9C-101B-9397-08002B2CF9AE}"),new XAttribute("pid",i+2),new XAttribute("name",item.Item1),new XElement(vt+"lpwstr",item.Item2))))).ToString(SaveOptions.DisableFormatting);}
    /// <summary>
    /// The read stream is disposed before the entry is deleted and recreated with the updated XML.
    /// A missing entry throws InvalidDataException, which the export handler records as a failure
    /// under that type name.
    /// </summary>
    private static void UpdateXmlEntry(ZipArchive archive,string path,Action<XDocument> update)
    {
        var entry=archive.GetEntry(path)??throw new InvalidDataException($"DOCX entry '{path}' is missing.");
        XDocument document;using(var stream=entry.Open()) document=XDocument.Load(stream);
        update(document);entry.Delete();using var write=archive.CreateEntry(path,CompressionLevel.Optimal).Open();document.Save(write,SaveOptions.DisableFormatting);
    }
    /// <summary>
    /// Only reads the PDF: it succeeds if the hyphenated generation ID appears anywhere in the raw
    /// bytes read as ASCII.
    /// </summary>
    private static AiProvenanceMarkingResult VerifyPdf(string path,AiContentProvenance value)
    {var bytes=File.ReadAllBytes(path);var text=Encoding.ASCII.GetString(bytes);
        return text.Contains(value.GenerationId.ToString("D"),StringComparison.Ordinal)
            ?new(true,"PDF XMP")
            :new(false,"PDF XMP","Expected XMP generation identifier was not found.");
    }
    /// <summary>
    /// Requires the 8-byte PNG signature and at least 12 bytes. The tEXt chunk holds the keyword
    /// "AI.Provenance", a NUL separator, then the metadata text.
    /// </summary>
    private static AiProvenanceMarkingResult ApplyPng(string path,AiContentProvenance value)
    {var bytes=File.ReadAllBytes(path);ReadOnlySpan<byte> signature=[137,80,78,71,13,10,26,10];
        if(bytes.Length<12||!bytes.AsSpan(0,8).SequenceEqual(signature))return new(false,"PNG tEXt","Invalid PNG signature.");
        var iend=FindPngChunk(bytes,"IEND");if(iend<0)return new(false,"PNG tEXt","PNG IEND chunk is missing.");
        var chunk=PngChunk("tEXt",Encoding.UTF8.GetBytes("AI.Provenance\0"+Metadata(value)));var output=new byte[bytes.Length+chunk.Length];
        // Three copies place the bytes before IEND, then the new chunk, then IEND and everything
        // after it, so the output grows by exactly the chunk length.
        Buffer.BlockCopy(bytes,0,output,0,iend);Buffer.BlockCopy(chunk,0,output,iend,chunk.Length);Buffer.BlockCopy(bytes,iend,output,iend+chunk.Length,bytes.Length-iend);File.WriteAllBytes(path,output);return new(true,"PNG tEXt");
    }
    /// <summary>
    /// Appends a LIST/INFO chunk with one ICMT comment and patches the RIFF size at offset 4. For
    /// 100 metadata bytes plus NUL, comment is 101 bytes and chunkSize is padded to 102. listSize
    /// is 12 + 102 = 114, and the file grows by 122 bytes.
    /// </summary>
    private static AiProvenanceMarkingResult ApplyWave(string path,AiContentProvenance value)
    {var bytes=File.ReadAllBytes(path);if(bytes.Length<12||Encoding.ASCII.GetString(bytes,0,4)!="RIFF"||Encoding.ASCII.GetString(bytes,8,4)!="WAVE")return new(false,"WAV INFO","Invalid RIFF/WAVE header.");
        var comment=Encoding.UTF8.GetBytes(Metadata(value)+"\0");var chunkSize=comment.Length+(comment.Length&1);var listSize=12+chunkSize;var output=new byte[bytes.Length+8+listSize];
        // ICMT records the unpadded size, 101 in the example above. The pad byte stays zero
        // because the new array starts zeroed.
        Buffer.BlockCopy(bytes,0,output,0,bytes.Length);var offset=bytes.Length;Ascii(output,offset,"LIST");Little(output,offset+4,(uint)listSize);Ascii(output,offset+8,"INFO");Ascii(output,offset+12,"ICMT");Little(output,offset+16,(uint)comment.Length);Buffer.BlockCopy(comment,0,output,offset+20,comment.Length);Little(output,4,(uint)(output.Length-8));File.WriteAllBytes(path,output);return new(true,"WAV INFO");
    }
    private static string Metadata(AiContentProvenance v)=>$"AI-generated=true;Generator={v.Generator};GenerationId={v.GenerationId:D};GeneratedAt={v.CreatedAt.ToUniversalTime():O}";
    /// <summary>
    /// CRLF is replaced before lone LF, so "a\r\nb" becomes "a&lt;br&gt;b" rather than keeping a
    /// stray carriage return. With no marker, only the div is returned.
    /// </summary>
    private static string Html(string content,string? marker,string?origin=null){var body=WebUtility.HtmlEncode(content).Replace("\r\n","<br>",StringComparison.Ordinal).Replace("\n","<br>",StringComparison.Ordinal);return marker is null?$"<div>{body}</div>":$"<div>{body}</div><footer data-ai-origin=\"{origin}\" data-generator=\"NorraVio\">{WebUtility.HtmlEncode(marker)}</footer>";}
    /// <summary>
    /// Chunk layout is a big-endian data length, a 4-byte type, the data, then a CRC over type plus
    /// data, for 12 + data.Length bytes in all.
    /// </summary>
    private static byte[] PngChunk(string type,byte[] data){var bytes=new byte[12+data.Length];Big(bytes,0,(uint)data.Length);Ascii(bytes,4,type);Buffer.BlockCopy(data,0,bytes,8,data.Length);Big(bytes,8+data.Length,Crc(bytes.AsSpan(4,4+data.Length)));return bytes;}
    /// <summary>
    /// Walks chunks from offset 8 and returns the offset of the first match. It returns -1 when a
    /// declared length exceeds int range or would run past the end, and the long arithmetic keeps
    /// that check from overflowing.
    /// </summary>
    private static int FindPngChunk(byte[] bytes,string type){var offset=8;while(offset+12<=bytes.Length){var len=ReadBig(bytes,offset);if(len>0x7fffffff||offset+12L+len>bytes.Length)return -1;if(Encoding.ASCII.GetString(bytes,offset+4,4)==type)return offset;offset+=checked(12+(int)len);}return -1;}
    /// <summary>
    /// Bitwise CRC-32 as used by PNG. The mask 0u-(crc&amp;1) is all ones when the low bit is set
    /// and zero otherwise, so the polynomial is XORed in without a branch.
    /// </summary>
    private static uint Crc(ReadOnlySpan<byte> data){uint crc=uint.MaxValue;foreach(var b in data){crc^=b;for(var i=0;i<8;i++)crc=(crc>>1)^(0xedb88320&(0u-(crc&1)));}return ~crc;}
    private static uint ReadBig(byte[]b,int o)=>(uint)b[o]<<24|(uint)b[o+1]<<16|(uint)b[o+2]<<8|b[o+3];
    /// <summary>
    /// Big-endian writer used for PNG fields, and Little below writes the little-endian fields RIFF
    /// needs.
    /// </summary>
    private static void Big(byte[]b,int o,uint v){b[o]=(byte)(v>>24);b[o+1]=(byte)(v>>16);b[o+2]=(byte)(v>>8);b[o+3]=(byte)v;}
    private static void Little(byte[]b,int o,uint v){b[o]=(byte)v;b[o+1]=(byte)(v>>8);b[o+2]=(byte)(v>>16);b[o+3]=(byte)(v>>24);}
    private static void Ascii(byte[]b,int o,string v)=>Encoding.ASCII.GetBytes(v,0,v.Length,b,o);
    private static string? Clean(string? value)=>string.IsNullOrWhiteSpace(value)?null:value.Trim();
    /// <summary>
    /// Web defaults give camelCase names, and enums are written as strings. In this class only the
    /// clipboard metadata uses these options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions=new(JsonSerializerDefaults.Web){Converters={new JsonStringEnumConverter()}};
}
