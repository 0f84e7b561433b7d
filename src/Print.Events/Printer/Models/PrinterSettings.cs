/*
 * Holds one printer's identity, paper geometry, media and status fields, and shapes them for
 * System.Text.Json: many raw values are hidden with JsonIgnore and re-exposed through computed
 * properties that turn zero into null, swap width and height, or render the status enum as a
 * string. Id is a deterministic MD5-based Guid built from Name, CurrentPaperName and PortName.
 * Assigning Name creates the Id once, while it is still empty; assigning CurrentPaperName always
 * rebuilds it. PortName does not trigger a rebuild, so it reaches the Id only if it is set before
 * the assignment that generates it. GetPrintDocument targets the spooler printer through
 * OriginalName.
 */
using Macross.Json.Extensions;
using Print.Events.Helper.Extensions;
using Print.Events.Printer.Models.Enums;
using Print.Events.Printer.PrinterInfo;
using System.Drawing.Printing;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace Print.Events.Printer.Models
{
    public class PrinterSettings
    {
        private string _name = string.Empty;
        private string _currentPaperName = string.Empty;
        private string _originalCurrentPaperName = string.Empty;
        private string _portName = string.Empty;
        /// <summary>
        /// Starts as an empty string rather than null, so the OriginalName setter accepts the first
        /// non-empty value it is given.
        /// </summary>
        private string? _originalName = string.Empty;
        private string _statusUI = string.Empty;
        private string _combinedErrorState = string.Empty;

        [JsonIgnore]
        public StatusType Status { get; set; } = StatusType.Unknown;

        public Guid Id { get; set; } = Guid.Empty;

        public string RemainingMediaAmount { get; set; } = string.Empty;

        public string MediaType { get; set; } = string.Empty;

        public DnpPrinterModelType DnpPrinterModelType { get; set; } = DnpPrinterModelType.Unknown;

        public bool IsDefault { get; set; } = false;

        public bool IsNetwork { get; set; } = false;

        public bool Is2inchCut { get; set; } = false;

        public string DriverName { get; set; } = string.Empty;

        public string HorizontalResolution { get; set; } = string.Empty;

        public string VerticalResolution { get; set; } = string.Empty;

        public string Location { get; set; } = string.Empty;

        public string EnableBIDI { get; set; } = string.Empty;

        [JsonIgnore]
        public string EnableDevQueryPrint { get; set; } = string.Empty;

        [JsonIgnore]
        public string JobCountSinceLastReset { get; set; } = string.Empty;

        [JsonIgnore]
        public string KeepPrintedJobs { get; set; } = string.Empty;

        public string PrintJobDataType { get; set; } = string.Empty;

        public string StatusMessage { get; set; } = string.Empty;

        [JsonIgnore]
        public string DeviceID { get; set; } = string.Empty;

        public string IsDirect { get; set; } = string.Empty;

        public string PrintProcessor { get; set; } = string.Empty;

        public bool WorkOffline { get; set; } = false;

        /// <summary>
        /// Serialized as a string through the enum-member converter instead of as a number.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumMemberConverter))]
        public PrinterStatusType PrinterStatus { get; set; } = PrinterStatusType.Unknown;

        /// <summary>
        /// Stands in for the ignored Status in JSON under the name "status", using the text
        /// EnumExtensions.GetStringValue gives for the enum member.
        /// </summary>
        [JsonPropertyName("status")]
        public string StatusString => EnumExtensions.GetStringValue<StatusType>(Status);

        public string[]? CuttingOptions { get; set; } = null;

        public string PrinterState { get; set; } = string.Empty;

        public string CurrentPaperName 
        {
            get => _currentPaperName;
            set
            {
                _currentPaperName = value;
                // Forces a new Id on every paper change, even when an Id already exists, so one
                // printer with another paper gets another Id; e.g. Name "P", paper "4x6" and port
                // "USB001" hash the text "P_4x6_USB001".
                TryToGetGeneratedId(forceGeneration: true);
            }
        }
        
        /// <summary>
        /// Kept only for comparison: when it differs from CurrentPaperName, the inch-size JSON
        /// properties report width and height swapped.
        /// </summary>
        [JsonIgnore]
        public string OriginalCurrentPaperName
        {
            get => _originalCurrentPaperName;
            set
            {
               _originalCurrentPaperName = value;
            }
        }

        public bool IsPhotoPrinter { get; set; } = false;

        [JsonIgnore]
        public int PaperWidth { get; set; }

        [JsonIgnore]
        public int PaperHeight { get; set; }

        /// <summary>
        /// Zero, the value when no size was set, is emitted as null rather than 0; the height and
        /// part-size JSON properties below follow the same rule.
        /// </summary>
        [JsonPropertyName("paperWidth")]
        public int? PaperWidthJson => PaperWidth != 0 ? PaperWidth : default(int?);
        
        [JsonPropertyName("paperHeight")]
        public int? PaperHeightJson => PaperHeight != 0 ? PaperHeight : default(int?);

        [JsonIgnore]
        public double ParsedPaperWidth { get; set; }

        [JsonIgnore]
        public double ParsedPaperHeight { get; set; }

        [JsonPropertyName("paperWidthInches")]
        public double? ParsedPaperWidthJson
        {
            get
            {
                // Ordinal, case-sensitive comparison: if the names differ at all, the sides are
                // swapped, so ParsedPaperWidth 4 and ParsedPaperHeight 6 give paperWidthInches 6
                // and paperHeightInches 4. Two empty names count as equal, so nothing is swapped
                // before either is set.
                if (!_originalCurrentPaperName.Equals(_currentPaperName))
                    return ParsedPaperHeight != 0 ? ParsedPaperHeight : default(double?);

                return ParsedPaperWidth != 0 ? ParsedPaperWidth : default(double?);
            }
        }
        

        [JsonPropertyName("paperHeightInches")]
        public double? ParsedPaperHeightJson
        {
            get
            {
                // Mirror of the width getter; both must use the same condition, or one side could
                // swap while the other does not.
                if (!_originalCurrentPaperName.Equals(_currentPaperName))
                    return ParsedPaperWidth != 0 ? ParsedPaperWidth : default(double?);


                return ParsedPaperHeight != 0 ? ParsedPaperHeight : default(double?);
            }
        }

        [JsonIgnore]
        public double PartWidth { get; set; }
        
        [JsonIgnore]
        public double PartHeight { get; set; }

        [JsonPropertyName("partWidthInches")]
        public double? PartWidthJson => PartWidth != 0 ? PartWidth : default(double?);

        [JsonPropertyName("partHeightInches")]
        public double? PartHeightJson => PartHeight != 0 ? PartHeight : default(double?);

        public string PortName 
        { 
            get => _portName; 
            set
            {
                _portName = value;
            }
        }

        [JsonIgnore]
        public int NumberOfCopies { get; set; }

        [JsonIgnore]
        public string CombinedErrorState 
        { 
            get => _combinedErrorState;
            set
            {
                _combinedErrorState = value;
            }
        }

        [JsonIgnore]
        public string ExtendedPrinterStatus { get; set; } = string.Empty;

        [JsonIgnore]
        public string CombinedPrinterStatus { get; set; } = string.Empty;
        
        [JsonIgnore]
        public string ExtendedDetectedErrorState { get; set; } = string.Empty;

        [JsonIgnore]
        public string DetectedErrorState { get; set; } = string.Empty;

        [JsonIgnore]
        public string CombinedDetailedErrorState { get; set; } = string.Empty;

        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                // Creates an Id only when none exists yet and the new name has text; renaming a
                // printer that already has an Id keeps the old Id.
                TryToGetGeneratedId();
            }
        }

        public string? OriginalName
        {
            get => _originalName;
            set
            {
                // Write-once: the first non-empty value sticks, and later assignments, including
                // null or a different name, are silently ignored.
                if (string.IsNullOrEmpty(_originalName) && !string.IsNullOrEmpty(value))
                {
                    _originalName = value;
                }
            }
        }

        [JsonIgnore]
        public string StatusUI 
        {
            get => _statusUI; 
            set
            {
                _statusUI = value;
            } 
        }


        private void TryToGetGeneratedId(bool forceGeneration = false)
        {
            if ((Id == Guid.Empty && !string.IsNullOrEmpty(Name)) | forceGeneration)
            {
                Id = GenerateGuid();
            }
        }

        private Guid GenerateGuid()
        {
            // Reads the current property values, so a PortName assigned after this call is not
            // part of the Id until the next regeneration.
            string input = $"{Name}_{CurrentPaperName}_{PortName}";

            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input));

                // An MD5 hash is exactly 16 bytes, the length the Guid byte-array constructor
                // requires, so equal inputs always yield the same Id.
                Guid paramsGenerationId = new Guid(hash);

                return paramsGenerationId;
            }
        }

        public PrintDocument GetPrintDocument()
        {
            // Uses OriginalName, not Name, as the spooler printer name; if OriginalName never
            // received a non-empty value, its initial empty string is passed.
            return new PrintDocument()
            {
                PrinterSettings =
                          {
                                PrinterName = OriginalName
                          }
            };
        }
    }
}
