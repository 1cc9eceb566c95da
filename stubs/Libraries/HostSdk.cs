// Stand-in for the capture host's SDK (namespace Kofax.Eclipse.Base): the interfaces and enums that the
// export connector and the host stand-in call, with only the members they use.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace Kofax.Eclipse.Base
{
    public enum ReleaseMode { Job }

    public enum ReleaseResult { Succeeded, Failed }

    public interface IApplication { string SerialNumber { get; } }

    public interface IIndexField { string Label { get; } }

    public interface IJob { IIndexField[] IndexFields { get; } }

    public interface IPage { Image GetImage(); }

    public interface IDocument
    {
        int Number { get; }
        int PageCount { get; }
        IPage GetPage(int index);
        int IndexDataCount { get; }
        string GetIndexDataValue(int index);
        /// <summary>Null when the document has no index field with that label.</summary>
        string GetIndexDataValue(string label);
    }

    public interface IBatch
    {
        string Name { get; }
        int DocumentCount { get; }
        IDocument GetDocument(int index);
    }

    public interface IExporter
    {
        Guid Id { get; }
        string Name { get; }
        string DefaultExtension { get; }
    }

    public interface IDocumentOutputConverter { void Convert(IDocument document, string fileName); }

    public interface IReleaseScript2
    {
        Guid Id { get; }
        string Name { get; }
        string Description { get; }
        ReleaseMode WorkingMode { get; }
        bool IsSupported(ReleaseMode mode);
        void DeserializeSettings(Stream input);
        void SerializeSettings(Stream output);
        void Setup(IList<IExporter> exporters, IIndexField[] indexFields, IDictionary<string, string> releaseData);
        void Setup(IList<IExporter> exporters, IJob job, IDictionary<string, string> releaseData, IApplication licenseData);
        void CustomizeSettings(IList<IExporter> exporters, IJob job, IApplication licenseData);
        object StartRelease(IList<IExporter> exporters, IIndexField[] indexFields, IDictionary<string, string> releaseData);
        object StartRelease(IList<IExporter> exporters, IIndexField[] indexFields, IDictionary<string, string> releaseData, IApplication licenseData);
        object StartBatch(IBatch batch);
        object StartDocument(IDocument doc);
        void Release(IDocument doc);
        void Release(IPage page);
        void EndDocument(IDocument doc, object handle, ReleaseResult result);
        void EndBatch(IBatch batch, object handle, ReleaseResult result);
        void EndRelease(object handle, ReleaseResult result);
    }
}
