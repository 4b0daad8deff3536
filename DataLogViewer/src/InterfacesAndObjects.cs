/*
 * Declares contracts for building log file names within a root folder and for feeding timestamped
 * sample arrays or single values to transformers that can be reset. It also declares an event
 * raised when the output file changes.
 */
using System;
using System.ComponentModel;

namespace DataLogViewer
{
    public interface IFileNameGenerator : System.ComponentModel.INotifyPropertyChanged
    {
        string GenerateFileName(bool hasCurrentFile, bool IsContinuation,string currentFileInUse);

        string RootFolder { get; set; }

        string Description { get; set; }
        string FileFormatUserInfo { get; }
    }

    public interface IDataTransformer
    {
        /// <summary>
        /// The timespan that will be transformed. Will throw if out of bounds.
        /// </summary>
        TimeSpan TransformationTimeWindow { get; set; }

        double[] PutDataAndGetIfReady(DateTime timestamp, double[] data);


        void ResetData();
    }


    public interface IOutputFileNotifier
    {
        event stringEventHandler outputFileChanged;
    }


    /// <summary>
    /// Handler type for IOutputFileNotifier.outputFileChanged, carrying a stringEventArgs.
    /// </summary>
    public delegate void stringEventHandler(object sender, stringEventArgs e);

    public interface ISingleValueDataTransfomer
    {
        void PutData(DateTime timestamp, double value);

        double GetData();

        void ResetData();
    }
}
