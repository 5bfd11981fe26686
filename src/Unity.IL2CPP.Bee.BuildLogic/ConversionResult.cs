using NiceIO;
using Unity.IL2CPP.Api;

namespace Unity.IL2CPP.Bee.BuildLogic
{
    /// <summary>
    /// What il2cpp's conversion left on disk: the generated C++, the data (metadata) files and the symbol files.
    /// </summary>
    public class ConversionResult
    {
        public FilesBundle GeneratedCpp { get; }
        public FilesBundle MetadataFiles { get; }
        public FilesBundle SymbolFiles { get; }

        /// <summary>
        /// Private, so instances come only from the ReadFromDisk factories below.
        /// </summary>
        ConversionResult(FilesBundle generatedCpp, FilesBundle metadataFiles, FilesBundle symbolFiles)
        {
            GeneratedCpp = generatedCpp;
            MetadataFiles = metadataFiles;
            SymbolFiles = symbolFiles;
        }

        public static ConversionResult ConversionResultReadFromDisk(ConversionRequest conversionRequest, SettingsForConversionAndCompilation settingsForConversionAndCompilation)
        {
            // The data folder comes from the shared settings, not from the conversion request.
            return ConversionResultReadFromDisk(conversionRequest.Generatedcppdir, settingsForConversionAndCompilation.DataFolder, conversionRequest.SymbolsFolder);
        }

        /// <summary>
        /// Generated C++ is always read, passing "c" and "cpp". A null data or symbols folder
        /// yields a null bundle, so MetadataFiles and SymbolFiles may be null.
        /// </summary>
        public static ConversionResult ConversionResultReadFromDisk(string generatedCppDir, string dataFolder, string symbolsFolder)
        {
            return new ConversionResult(
                FilesBundle.ReadFromDisk(generatedCppDir, "c", "cpp"),
                dataFolder == null ? null : FilesBundle.ReadFromDisk(dataFolder),
                symbolsFolder == null ? null : FilesBundle.ReadFromDisk(symbolsFolder));
        }
    }
}
