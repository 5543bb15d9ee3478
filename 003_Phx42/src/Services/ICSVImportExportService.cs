/*
 * Imports a CSV file as a new named survey and exports a named survey to CSV in three variants.
 */
namespace Phx42.Services
{
    public interface ICsvImportExportService
    {
        void ImportCsv(string filePath, string newSurveyName);
        void ExportToCsv(string surveyName);
        void ExportToCsvFifteenSec(string surveyName);
        void ExportToCsvTenSec(string surveyName);
    }
}
