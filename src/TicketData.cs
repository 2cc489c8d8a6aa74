/*
 * Holds one ticket as System.Text.Json reads it, with each property bound to a snake_case JSON key
 * by its attribute and each line item held as a TicketItem. Text fields are nullable strings kept
 * exactly as received, with no parsing of times, numbers or colors.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Velnevo.Windows
{
    public class TicketData
    {
        [JsonPropertyName("type")]
        public string? Type { get; set; }

        [JsonPropertyName("restaurant_name")]
        public string? RestaurantName { get; set; }

        [JsonPropertyName("order_number")]
        public string? OrderNumber { get; set; }

        [JsonPropertyName("short_number")]
        public string? ShortNumber { get; set; }

        [JsonPropertyName("table")]
        public string? Table { get; set; }

        [JsonPropertyName("order_type")]
        public string? OrderType { get; set; }

        [JsonPropertyName("order_time")]
        public string? OrderTime { get; set; }

        [JsonPropertyName("source")]
        public string? Source { get; set; }

        [JsonPropertyName("station_name")]
        public string? StationName { get; set; }

        [JsonPropertyName("station_icon")]
        public string? StationIcon { get; set; }

        [JsonPropertyName("station_color")]
        public string? StationColor { get; set; }

        [JsonPropertyName("round")]
        public string? Round { get; set; }

        /// <summary>
        /// False when the payload omits the key.
        /// </summary>
        [JsonPropertyName("is_reprint")]
        public bool IsReprint { get; set; }

        [JsonPropertyName("order_notes")]
        public string? OrderNotes { get; set; }

        [JsonPropertyName("printed_at")]
        public string? PrintedAt { get; set; }

        [JsonPropertyName("printed_date")]
        public string? PrintedDate { get; set; }

        [JsonPropertyName("print_url")]
        public string? PrintUrl { get; set; }

        [JsonPropertyName("paper_size")]
        public string? PaperSize { get; set; }

        /// <summary>
        /// Items and Modifiers start as empty lists, so a payload without the key gives an empty
        /// list rather than null.
        /// </summary>
        [JsonPropertyName("items")]
        public List<TicketItem> Items { get; set; } = new();

        /// <summary>
        /// Copies is 1 when the key is absent.
        /// </summary>
        [JsonPropertyName("copies")]
        public int Copies { get; set; } = 1;
    }

    public class TicketItem
    {
        /// <summary>
        /// Qty is 0 when the payload omits it.
        /// </summary>
        [JsonPropertyName("qty")]
        public int Qty { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("variation_name")]
        public string? VariationName { get; set; }

        [JsonPropertyName("modifiers")]
        public List<string> Modifiers { get; set; } = new();

        [JsonPropertyName("notes")]
        public string? Notes { get; set; }

        [JsonPropertyName("reason")]
        public string? Reason { get; set; }
    }
}
