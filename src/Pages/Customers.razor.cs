/*
 * Backs the Customers page: it loads customers from the injected PosEngine, filtered by a search
 * query, and shows a panel for one selected customer with that customer's orders. Editing copies
 * the selected record into separate edit fields. Saving checks name and phone, builds a new info
 * value from trimmed fields, then updates or adds depending on _editId, and reloads the list, the
 * customer and the orders. ShowAddForm sets _editId to 0, EditSelected sets it to the customer's
 * id, and an add sets it to the new id.
 */
using GarmeTo.POS.Services.Interop;
using Microsoft.AspNetCore.Components;

namespace GarmeTo.POS.Pages;

[Microsoft.AspNetCore.Components.Route(template: "/Customers")]
public partial class Customers : GarmeTo.POS.Shared.CosmicMainLayoutPageComponentBase
{
    [Inject] private PosEngine Engine { get; set; } = null!;

    private List<InteropCustomerInfo> _customers = [];
    private List<InteropCustomerOrderInfo> _customerOrders = [];
    private InteropCustomerInfo? _selectedCustomer;
    private string _searchQuery = "";

    /// <summary>
    /// _showForm is set only by ShowAddForm, while _isEditing is also set by EditSelected, so the
    /// two flags can differ.
    /// </summary>
    private bool _showForm;
    private bool _isEditing;
    /// <summary>
    /// Zero marks a customer not yet stored; SaveCustomer then adds instead of updating.
    /// </summary>
    private int _editId;
    private string _editName = "";
    private string _editPhone = "";
    private string _editAddress1 = "";
    private string _editAddress2 = "";
    private string _editCity = "";
    private string _editState = "";
    private string _editZip = "";
    private string _editDirections = "";
    private string _editSpecial = "";
    private bool _editTaxExempt;
    private bool _editNoChecks;
    private string _errorMessage = "";

    protected override async Task OnInitializedAsync()
    {
        await this.SetPageHeader("Customers");
        // Any initialization exception is discarded, so the customer list is still requested.
        try { await Engine.InitializeAsync(); } catch { }
        LoadCustomers();
    }

    private void LoadCustomers()
    {
        // A blank or whitespace-only query is sent as an empty string.
        _customers = string.IsNullOrWhiteSpace(_searchQuery)
            ? Engine.SearchCustomers("")
            : Engine.SearchCustomers(_searchQuery);
    }

    private void OnSearch() => LoadCustomers();

    private void SelectCustomer(InteropCustomerInfo customer)
    {
        _selectedCustomer = customer;
        _isEditing = false;
        _showForm = false;
        _customerOrders = Engine.GetCustomerOrders(customer.CustomerId);
    }

    private void ShowAddForm()
    {
        _selectedCustomer = null;
        _isEditing = true;
        _showForm = true;
        _editId = 0;
        ClearEditFields();
    }

    private void EditSelected()
    {
        if (_selectedCustomer == null) return;
        // The nullable is a value type, so Value copies the selected record into the edit fields
        // rather than editing it in place.
        var c = _selectedCustomer.Value;
        _isEditing = true;
        _editId = c.CustomerId;
        _editName = c.Name ?? "";
        _editPhone = c.Phone ?? "";
        _editAddress1 = c.Address1 ?? "";
        _editAddress2 = c.Address2 ?? "";
        _editCity = c.City ?? "";
        _editState = c.State ?? "";
        _editZip = c.Zip ?? "";
        _editDirections = c.Directions ?? "";
        _editSpecial = c.Special ?? "";
        _editTaxExempt = c.IsTaxExempt;
        // The stored flag is an integer, and any nonzero value counts as set.
        _editNoChecks = c.NoChecks != 0;
    }

    private void SaveCustomer()
    {
        _errorMessage = "";
        if (string.IsNullOrWhiteSpace(_editName)) { _errorMessage = "Name is required"; return; }
        if (string.IsNullOrWhiteSpace(_editPhone)) { _errorMessage = "Phone is required"; return; }

        var info = new InteropCustomerInfo
        {
            Name = _editName.Trim(),
            Phone = _editPhone.Trim(),
            Address1 = _editAddress1?.Trim() ?? "",
            Address2 = _editAddress2?.Trim() ?? "",
            City = _editCity?.Trim() ?? "",
            State = _editState?.Trim() ?? "",
            Zip = _editZip?.Trim() ?? "",
            Directions = _editDirections?.Trim() ?? "",
            Special = _editSpecial?.Trim() ?? "",
            TaxExempt = _editTaxExempt ? 1 : 0,
            NoChecks = _editNoChecks ? 1 : 0,
        };

        if (_editId > 0)
        {
            Engine.UpdateCustomer(_editId, info);
        }
        else
        {
            var id = Engine.AddCustomer(info);
            // A null id means the add failed, so the engine's last error is shown and the form
            // stays open.
            if (id == null) { _errorMessage = Engine.GetLastError(); return; }
            _editId = id.Value;
        }

        _isEditing = false;
        _showForm = false;
        LoadCustomers();
        // The customer is fetched again by id so the panel shows the stored record, including a
        // new customer's id.
        var refreshed = Engine.GetCustomer(_editId);
        if (refreshed != null) _selectedCustomer = refreshed;
        _customerOrders = Engine.GetCustomerOrders(_editId);
    }

    private void CancelEdit()
    {
        _isEditing = false;
        // Cancelling a new customer closes the form and clears the selection, while cancelling an
        // edit leaves the selected customer shown.
        if (_editId == 0) { _showForm = false; _selectedCustomer = null; }
    }

    private void ClosePanel()
    {
        _selectedCustomer = null;
        _showForm = false;
        _isEditing = false;
    }

    private void ClearEditFields()
    {
        _editName = _editPhone = _editAddress1 = _editAddress2 = "";
        _editCity = _editState = _editZip = _editDirections = _editSpecial = "";
        _editTaxExempt = _editNoChecks = false;
        _errorMessage = "";
    }

    /// <summary>
    /// The date is packed as a yyyymmdd integer, and it is split with integer division and
    /// remainders into year, month and day, then printed as m/d/y.
    /// </summary>
    private string FormatDate(int date)
    {
        if (date <= 0) return "";
        int y = date / 10000;
        int m = (date / 100) % 100;
        int d = date % 100;
        return $"{m}/{d}/{y}";
    }
}
