using Cyvotro.Common.IO;
using Phx42.Models;
using Phx42.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Phx42.Services
{
	/// <summary>
	/// Imports a CSV file into a new per-survey SQLite database and exports a survey back to CSV.
	/// Columns are matched by their header text, so the dictionary keys below must match header
	/// names exactly.
	/// </summary>
	public class CsvImportExportService : ICsvImportExportService
	{
		private readonly IFileManager fileManager;
		private readonly IComponentRepository componentRepository;
		private readonly IInspectionRepository inspectionRepository;
		private readonly IPicklistRepository picklistRepository;

		/// <summary>
		/// Maps CSV headers to picklist names. Every value seen under these headers on import is
		/// added to that picklist.
		/// </summary>
		private Dictionary<string, string> propTranslateDict = new Dictionary<string, string>
		{
			{"Equipment","Type"},
			{"Type","SubType"},
			{"Size","Size"},
			{"Leaking Part","EmissionPoint"},
			{"Area","Area"}
		};

		/// <summary>
		/// Importers for component columns. An "ID" cell that is empty or not a number makes
		/// int.Parse throw and stops the import.
		/// </summary>
		private Dictionary<string, Action<Component, string>> importCompFuncDict = new Dictionary<string, Action<Component, string>>
		{
			{"ID",(c,s)=>c.Id=int.Parse(s) },
			{"Tag ID",(c,s)=>c.TagId=s },
			{"Equipment",(c,s)=>c.Type=s },
			{"Type",(c,s)=>c.SubType=s },
			{"Location",(c,s)=>c.Location=s },
			{"Size",(c,s)=>c.Size=s },
			{"Comments",(c,s)=>c.Comment=s },
			{"Responsible Party",(c,s)=>c.ResponsibleParty=s },
			{"Area",(c,s)=>c.Area=s }
		};

		/// <summary>
		/// An empty reading cell becomes 0. Any other text is parsed with the current culture, so
		/// the decimal separator must match the device locale.
		/// </summary>
		private Dictionary<string, Action<Inspection, string>> importInspectionFuncDict = new Dictionary<string, Action<Inspection, string>>
		{
			{"PPM",(i,s)=>i.Ppm=string.IsNullOrEmpty(s)?0:decimal.Parse(s) },
			{"AveragePPM",(i,s)=>i.AveragePPM=string.IsNullOrEmpty(s)?0:decimal.Parse(s) },
			{"Net",(i,s)=>i.Net=string.IsNullOrEmpty(s)?0:decimal.Parse(s) },
			{"InternalTemp",(i,s)=>i.InternalTemp=string.IsNullOrEmpty(s)?0:decimal.Parse(s) },
			{"Background",(i,s)=>i.Background=string.IsNullOrEmpty(s)?0:decimal.Parse(s) },
			{"Analyzer",(i,s)=>i.Analyzer=s },
			{"Leaking Part",(i,s)=>i.LeakingPart=s },
			{"Tech ID",(i,s)=>i.TechId=s }
		};

		private Dictionary<string, Func<Component, string>> exportCompFuncDict = new Dictionary<string, Func<Component, string>>
		{
			{"ID",c=>c.Id.ToString() },
			{"Tag ID",c=>c.TagId?.ToString() },
			{"Equipment",c=>c.Type?.ToString() },
			{"Type",c=>c.SubType?.ToString() },
			{"Location",c=>c.Location?.ToString() },
			{"Size",c=>c.Size?.ToString() },
			{"Comments",c=>c.Comment?.ToString() },
			{"Responsible Party",c=>c.ResponsibleParty?.ToString() },
			{"Area",c=>c.Area?.ToString() }
		};

		/// <summary>
		/// Date and Time are exported in separate columns, and the importer joins them again before
		/// parsing. "HH" together with "tt" writes 24-hour time with an AM/PM marker, for example
		/// "14:05:09 PM".
		/// </summary>
		private Dictionary<string, Func<Inspection, string>> exportInspectionFuncDict = new Dictionary<string, Func<Inspection, string>>
		{
			{"PPM",i=>i.Ppm.ToString() },
			{"AveragePPM",i=>i.AveragePPM.ToString() },
			{"Net",i=>i.Net.ToString() },
			{"Background",i=>i.Background.ToString() },
			{"InternalTemp",i=>i.InternalTemp.ToString() },
			{"Analyzer",i=>i.Analyzer?.ToString() },
			{"Leaking Part",i=>i.LeakingPart?.ToString() },
			{"Tech ID",i=>i.TechId?.ToString() },
			{"Date",i=>i.DateTime.ToString("d") },
			{"Time",i=>i.DateTime.ToString("HH:mm:ss tt") }
		};

		public CsvImportExportService(IFileManager fileManager, IComponentRepository componentRepository, IInspectionRepository inspectionRepository, IPicklistRepository picklistRepository)
		{
			this.fileManager = fileManager;
			this.componentRepository = componentRepository;
			this.inspectionRepository = inspectionRepository;
			this.picklistRepository = picklistRepository;
		}

		/// <summary>
		/// Splits one line on commas and keeps quoted fields whole. A quoted field that holds a
		/// comma, as the export writes it, loses its quotes and has its doubled quotes undone;
		/// other fields are kept as they are.
		/// </summary>
		public static string[] SplitCSV(string input)
		{


			List<string> fields = new List<string>();
			foreach (Match match in csvSplit.Matches(input))
			{
				var curr = match.Value;
				if (curr.StartsWith("\"") && curr.Contains(","))
				{
					curr = curr.Substring(1, curr.Length - 2).Replace("\"\"", "\"");
				}
				fields.Add(curr);
			}
			return fields.ToArray();
		}

		/// <summary>
		/// Quotes a cell that holds a comma, doubling its quotes, so it stays one column; other
		/// cells are written as they are.
		/// </summary>
		private static string QuoteCSV(string cell) => cell != null && cell.Contains(",") ? "\"" + cell.Replace("\"", "\"\"") + "\"" : cell;

		/// <summary>
		/// Creates the survey database and points all three repositories at it. This changes their
		/// connection for any later caller too.
		/// </summary>
		public void ImportCsv(string filePath, string newSurveyName)
		{
			Dictionary<string, List<string>> pickListValues = new Dictionary<string, List<string>>();
			var csvString = fileManager.ReadAllText(filePath);

			var sqlitePath = System.IO.Path.Combine(KnownFilePaths.GetSurveyComponentsDirectory(fileManager), newSurveyName + ".sqlite");
			fileManager.CreateFile(sqlitePath);

			componentRepository.ChangeConnection(sqlitePath);
			inspectionRepository.ChangeConnection(sqlitePath);
			picklistRepository.ChangeConnection(sqlitePath);

			// Blank lines are dropped, whether lines end in "\n" or "\r\n".
			var lines = csvString.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
			// Header cells are split on plain commas, so a header must not contain a quoted comma.
			var headers = lines[0].Split(',');
			for (int i = 1; i < lines.Length; i++)
			{
				var tokens = SplitCSV(lines[i]);
				var component = new Component();
				var inspection = new Inspection();
				//if there is a date to parse each of these are set
				string date = null;
				string time = null;
				// A row with fewer tokens than headers throws IndexOutOfRangeException.
				for (int j = 0; j < headers.Length; j++)
				{
					var header = headers[j].Replace("\r", "");
					var token = tokens[j].Replace("\r", "");
					//set the properties after seeing if it is a component or inspection property
					if (importCompFuncDict.ContainsKey(header))
					{
						importCompFuncDict[header](component, token);
					}
					else if (importInspectionFuncDict.ContainsKey(header))
					{
						importInspectionFuncDict[header](inspection, token);
					}
					else if (header == "Date")
					{
						date = token;
					}
					else if (header == "Time")
					{
						time = token;
					}
					// Runs for every matched header, including ones already handled above. For
					// example, "Leaking Part" fills both the inspection and the EmissionPoint
					// picklist.
					if (propTranslateDict.Keys.Contains(header))
					{
						if (!pickListValues.ContainsKey(propTranslateDict[header]))
						{
							pickListValues[propTranslateDict[header]] = new List<string>();
						}
						pickListValues[propTranslateDict[header]].Add(token);
					}
				}
				//save the inspection if there is one
				if (!String.IsNullOrEmpty(date))
				{
					inspection.ComponentId = component.Id.Value;
					// Joins the Date and Time cells and parses them with the current culture. A
					// null time just leaves a trailing space.
					inspection.DateTime = DateTime.Parse(date + " " + time);
					inspectionRepository.SaveInspection(inspection);
				}
				//save the component
				componentRepository.InsertOrUpdate(component);
			}
			// Adds each distinct new value once per picklist. The local list prevents duplicates
			// within a file and against values already stored.
			foreach (var pickListEntry in pickListValues)
			{
				var picklist = picklistRepository.GetValues(pickListEntry.Key).ToList();
				foreach (var val in pickListEntry.Value)
				{
					if (!picklist.Contains(val))
					{
						picklistRepository.SaveValue(pickListEntry.Key, val);
						picklist.Add(val);
					}
				}
			}
		}

		/// <summary>
		/// Writes one row per inspection, or a single row with only component columns when the
		/// component has no inspections. A value holding a comma is quoted.
		/// </summary>
		public void ExportToCsv(string surveyName)
		{
			const string separator = ",";
			var sqlitePath = System.IO.Path.Combine(KnownFilePaths.GetSurveyComponentsDirectory(fileManager), surveyName + ".sqlite");

			componentRepository.ChangeConnection(sqlitePath);
			inspectionRepository.ChangeConnection(sqlitePath);

			// Loads every component with its inspections before writing. Each component must have
			// an Id.
			var components = componentRepository.GetAll().Select(c => new { Component = c, Inspections = inspectionRepository.GetInspectionsForComponent(c.Id.Value) }).ToArray();
			var header = new[] { "ID", "Tag ID", "Equipment", "PPM", "Net", "Background", "Comments", "Analyzer", "Tech ID", "Type", "Size", "Location", "Area", "Leaking Part", "Responsible Party", "Date", "Time" };
			var sb = new StringBuilder();
			sb.AppendLine(string.Join(separator, header));
			foreach (var item in components)
			{
				if (!item.Inspections.Any())
				{
					var row = new List<string>();
					foreach (var column in header)
					{
						//determine if a component or ispection needs to be exported
						//and then translate mutliple items in a collection at a time
						if (exportCompFuncDict.ContainsKey(column))
						{
							row.Add(exportCompFuncDict[column](item.Component));
						}
						else
						{
							row.Add("");
						}
					}
					sb.AppendLine(string.Join(separator, row.Select(QuoteCSV))); //the new line split doesn't exist on iphone
				}
				else
				{
					foreach (var entry in item.Inspections)
					{
						var row = new List<string>();
						foreach (var column in header)
						{
							//determine if a component or ispection needs to be exported
							//and then translate mutliple items in a collection at a time
							if (exportCompFuncDict.ContainsKey(column))
							{
								row.Add(exportCompFuncDict[column](item.Component));
							}
							else if (exportInspectionFuncDict.ContainsKey(column))
							{
								row.Add(exportInspectionFuncDict[column](entry));
							}
							else
							{
								row.Add("");
							}
						}
						sb.AppendLine(string.Join(separator, row.Select(QuoteCSV)));
					}
				}
			}
			var exportFilePath = System.IO.Path.Combine(KnownFilePaths.GetSurveyComponentsExportDirectory(fileManager), surveyName + ".csv");
			// Trim removes the final newline and any trailing whitespace. The old file is deleted
			// first so the append produces a fresh file rather than adding to it.
			var export = sb.ToString().Trim();
			fileManager.DeleteFile(exportFilePath);
			fileManager.AppendToFile(exportFilePath, export);
		}

		/// <summary>
		/// Same as ExportToCsv, with an extra InternalTemp column.
		/// </summary>
		public void ExportToCsvFifteenSec(string surveyName)
		{
			const string separator = ",";
			var sqlitePath = System.IO.Path.Combine(KnownFilePaths.GetSurveyComponentsDirectory(fileManager), surveyName + ".sqlite");

			componentRepository.ChangeConnection(sqlitePath);
			inspectionRepository.ChangeConnection(sqlitePath);

			var components = componentRepository.GetAll().Select(c => new { Component = c, Inspections = inspectionRepository.GetInspectionsForComponent(c.Id.Value) }).ToArray();
			var header = new[] { "ID", "Tag ID", "Equipment", "PPM", "Net", "Background", "InternalTemp", "Comments", "Analyzer", "Tech ID", "Type", "Size", "Location", "Area", "Leaking Part", "Responsible Party", "Date", "Time" };
			var sb = new StringBuilder();
			sb.AppendLine(string.Join(separator, header));
			foreach (var item in components)
			{
				if (!item.Inspections.Any())
				{
					var row = new List<string>();
					foreach (var column in header)
					{
						//determine if a component or ispection needs to be exported
						//and then translate mutliple items in a collection at a time
						if (exportCompFuncDict.ContainsKey(column))
						{
							row.Add(exportCompFuncDict[column](item.Component));
						}
						else
						{
							row.Add("");
						}
					}
					sb.AppendLine(string.Join(separator, row.Select(QuoteCSV))); //the new line split doesn't exist on iphone
				}
				else
				{
					foreach (var entry in item.Inspections)
					{
						var row = new List<string>();
						foreach (var column in header)
						{
							//determine if a component or ispection needs to be exported
							//and then translate mutliple items in a collection at a time
							if (exportCompFuncDict.ContainsKey(column))
							{
								row.Add(exportCompFuncDict[column](item.Component));
							}
							else if (exportInspectionFuncDict.ContainsKey(column))
							{
								row.Add(exportInspectionFuncDict[column](entry));
							}
							else
							{
								row.Add("");
							}
						}
						sb.AppendLine(string.Join(separator, row.Select(QuoteCSV)));
					}
				}
			}
			var exportFilePath = System.IO.Path.Combine(KnownFilePaths.GetSurveyComponentsExportDirectory(fileManager), surveyName + ".csv");
			var export = sb.ToString().Trim();
			fileManager.DeleteFile(exportFilePath);
			fileManager.AppendToFile(exportFilePath, export);
		}

		/// <summary>
		/// Same as ExportToCsv, with extra AveragePPM and InternalTemp columns.
		/// </summary>
		public void ExportToCsvTenSec(string surveyName)
		{
			const string separator = ",";
			var sqlitePath = System.IO.Path.Combine(KnownFilePaths.GetSurveyComponentsDirectory(fileManager), surveyName + ".sqlite");

			componentRepository.ChangeConnection(sqlitePath);
			inspectionRepository.ChangeConnection(sqlitePath);

			var components = componentRepository.GetAll().Select(c => new { Component = c, Inspections = inspectionRepository.GetInspectionsForComponent(c.Id.Value) }).ToArray();
			var header = new[] { "ID", "Tag ID", "Equipment", "PPM", "AveragePPM", "Net", "Background", "InternalTemp", "Comments", "Analyzer", "Tech ID", "Type", "Size", "Location", "Area", "Leaking Part", "Responsible Party", "Date", "Time" };
			var sb = new StringBuilder();
			sb.AppendLine(string.Join(separator, header));
			foreach (var item in components)
			{
				if (!item.Inspections.Any())
				{
					var row = new List<string>();
					foreach (var column in header)
					{
						//determine if a component or ispection needs to be exported
						//and then translate mutliple items in a collection at a time
						if (exportCompFuncDict.ContainsKey(column))
						{
							row.Add(exportCompFuncDict[column](item.Component));
						}
						else
						{
							row.Add("");
						}
					}
					sb.AppendLine(string.Join(separator, row.Select(QuoteCSV))); //the new line split doesn't exist on iphone
				}
				else
				{
					foreach (var entry in item.Inspections)
					{
						var row = new List<string>();
						foreach (var column in header)
						{
							//determine if a component or ispection needs to be exported
							//and then translate mutliple items in a collection at a time
							if (exportCompFuncDict.ContainsKey(column))
							{
								row.Add(exportCompFuncDict[column](item.Component));
							}
							else if (exportInspectionFuncDict.ContainsKey(column))
							{
								row.Add(exportInspectionFuncDict[column](entry));
							}
							else
							{
								row.Add("");
							}
						}
						sb.AppendLine(string.Join(separator, row.Select(QuoteCSV)));
					}
				}
			}
			var exportFilePath = System.IO.Path.Combine(KnownFilePaths.GetSurveyComponentsExportDirectory(fileManager), surveyName + ".csv");
			var export = sb.ToString().Trim();
			fileManager.DeleteFile(exportFilePath);
			fileManager.AppendToFile(exportFilePath, export);
		}

		static Regex csvSplit = new Regex("(?<=^|,)(\"(?:[^\"]|\"\")*\"|[^,]*)", RegexOptions.Compiled);
	}
}
