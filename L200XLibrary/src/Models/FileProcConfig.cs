namespace L200XLibrary.Models
{
    using System;
    using System.Threading;

    /// <summary>
    /// Options for processing one raw file: which records, which outputs and where they go.
    /// </summary>
    public class FileProcConfig
    {
        public string SourceFilePath { get; set; }
        public string OutputFilePathAndBaseName { get; set; }
        public bool SphericalInversion { get; set; }
        public bool IrregularShapeInversion { get; set; }
        public bool ComputeVSF { get; set; }
        /// <summary>
        /// EndingIndex is exclusive; -1 means to the end of the file.
        /// </summary>
        public long StartingIndex { get; set; }
        public long EndingIndex { get; set; }
        public long DataRecordBufferLength { get; set; }
        public IProgress<double> PercentageComplete { get; set; }
        public CancellationToken CancelToken { get; set; }
        /// <summary>
        /// Replaces the file's user background when set.
        /// </summary>
        public L200XBackgroundScatterModel AlternateBackground { get; set; }
    }
}
