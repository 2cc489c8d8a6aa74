/*
 * Defines the receipt payload that System.Text.Json reads and writes, with JsonPropertyName
 * attributes mapping snake_case keys such as receipt_number onto these properties. ReceiptData
 * holds the header details, line items, charge lists and totals, and it nests ReceiptCustomer,
 * ReceiptItem and ReceiptCharge. Money values are strings, so amounts pass through exactly as the
 * payload formats them, with no parsing or arithmetic in these types.
 */
using System.Text.Json.Serialization;

namespace Velnevo.Windows;

public class ReceiptData
{
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("print_url")]
    public string? PrintUrl { get; set; }

    [JsonPropertyName("restaurant_name")]
    public string? RestaurantName { get; set; }

    [JsonPropertyName("restaurant_logo")]
    public string? RestaurantLogo { get; set; }

    [JsonPropertyName("restaurant_contact")]
    public string? RestaurantContact { get; set; }

    [JsonPropertyName("restaurant_address")]
    public string? RestaurantAddress { get; set; }

    [JsonPropertyName("receipt_number")]
    public string? ReceiptNumber { get; set; }

    [JsonPropertyName("order_number")]
    public string? OrderNumber { get; set; }

    [JsonPropertyName("short_number")]
    public string? ShortNumber { get; set; }

    /// <summary>
    /// This is kept as a string, and no date parsing happens here. Inside this class the name
    /// DateTime refers to this property rather than System.DateTime.
    /// </summary>
    [JsonPropertyName("date_time")]
    public string? DateTime { get; set; }

    [JsonPropertyName("order_type")]
    public string? OrderType { get; set; }

    [JsonPropertyName("table")]
    public string? Table { get; set; }

    [JsonPropertyName("customer")]
    public ReceiptCustomer? Customer { get; set; }

    /// <summary>
    /// The list starts empty, so a payload without this key leaves an empty list rather than null.
    /// </summary>
    [JsonPropertyName("items")]
    public List<ReceiptItem> Items { get; set; } = new();

    [JsonPropertyName("subtotal")]
    public string? Subtotal { get; set; }

    /// <summary>
    /// Discounts, taxes, service charges and delivery charges all use the same label-and-amount
    /// shape, so each can hold any number of entries, including none.
    /// </summary>
    [JsonPropertyName("discounts")]
    public List<ReceiptCharge> Discounts { get; set; } = new();

    [JsonPropertyName("taxes")]
    public List<ReceiptCharge> Taxes { get; set; } = new();

    [JsonPropertyName("service_charges")]
    public List<ReceiptCharge> ServiceCharges { get; set; } = new();

    [JsonPropertyName("delivery_charges")]
    public List<ReceiptCharge> DeliveryCharges { get; set; } = new();

    [JsonPropertyName("total")]
    public string? Total { get; set; }

    [JsonPropertyName("payment_method")]
    public string? PaymentMethod { get; set; }

    [JsonPropertyName("amount_paid")]
    public string? AmountPaid { get; set; }

    [JsonPropertyName("change")]
    public string? Change { get; set; }

    [JsonPropertyName("footer")]
    public string? Footer { get; set; }

    [JsonPropertyName("review_url")]
    public string? ReviewUrl { get; set; }

    [JsonPropertyName("paper_size")]
    public string? PaperSize { get; set; }

    /// <summary>
    /// The value defaults to 1 when the key is absent. No lower bound is enforced here, so 0 or a
    /// negative count passes through unchanged.
    /// </summary>
    [JsonPropertyName("copies")]
    public int Copies { get; set; } = 1;
}

public class ReceiptCustomer
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("phone")]
    public string? Phone { get; set; }

    [JsonPropertyName("address")]
    public string? Address { get; set; }
}

public class ReceiptItem
{
    /// <summary>
    /// Qty is an integer, so a fractional qty in the JSON fails deserialization instead of being
    /// rounded.
    /// </summary>
    [JsonPropertyName("qty")]
    public int Qty { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("variation_name")]
    public string? VariationName { get; set; }

    /// <summary>
    /// Each modifier is a plain string, and the list starts empty when the modifiers key is absent.
    /// </summary>
    [JsonPropertyName("modifiers")]
    public List<string> Modifiers { get; set; } = new();

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("unit_price")]
    public string? UnitPrice { get; set; }

    [JsonPropertyName("total_price")]
    public string? TotalPrice { get; set; }
}

/// <summary>
/// One labelled amount, shared by the discount, tax, service charge and delivery charge lists of
/// ReceiptData.
/// </summary>
public class ReceiptCharge
{
    [JsonPropertyName("label")]
    public string? Label { get; set; }

    [JsonPropertyName("amount")]
    public string? Amount { get; set; }
}
