using CommunityToolkit.Mvvm.ComponentModel;

namespace BrivoTor.Mail.App.ViewModels;

/// <summary>One row of the contact picker: a name, an address, and whether it's ticked.</summary>
public sealed partial class PickRow : ObservableObject
{
	public PickRow(string? name, string address)
	{
		Name = name;
		Address = address;
	}

	public string? Name { get; }

	public string Address { get; }

	/// <summary>What the search matches on: a name when there is one, otherwise the bare address.</summary>
	public string SearchText => Name ?? Address;

	/// <summary>
	/// The toolkit raises PropertyChanged on every change, so a tick set from code also shows in
	/// the list.
	/// </summary>
	[ObservableProperty]
	public partial bool IsChecked { get; set; }
}
