using System.IO;
using System.Text.Json;
using Analytics.Api.Output;
using NiceIO;

namespace Analytics
{
    public class Writer
    {
        public static string Write(AnalyticsOutput data)
        {
            return JsonSerializer.Serialize(data, CreateDefaultOptions());
        }

        public static void Write(AnalyticsOutput data, NPath outputPath)
        {
            // Made absolute first so the directory check and the error message use the full path.
            outputPath = outputPath.MakeAbsolute();
            if (outputPath.DirectoryExists())
                throw new System.InvalidOperationException($"Invalid output path.  Expected a file path, but {outputPath} was a directory");
            
            // Required because FileMode.CreateNew throws when the file already exists.
            outputPath.DeleteIfExists();
            
            using var stream = new FileStream(outputPath, FileMode.CreateNew);
            JsonSerializer.Serialize(stream, data, CreateDefaultOptions());
        }
        
        private static JsonSerializerOptions CreateDefaultOptions()
        {
            return new JsonSerializerOptions
            {
                WriteIndented = true,
                    
                // We want to overwrite default values, so that we record
                // defaults like `node_executed = false`.  That means we
                // need to ignore the default behaviors of writing null fields
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            };
        }
    }
}
