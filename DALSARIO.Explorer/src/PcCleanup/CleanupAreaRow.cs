/*
 * Wraps a cleanup area as a bindable row whose title and description come from localized texts,
 * and whose selection and size fields notify listeners through one setter.
 */
using System.ComponentModel;
using Dalsario.Design;
using DALSARIO.Explorer.Core.Cleanup;

namespace DALSARIO.Explorer.PcCleanup;

public sealed class CleanupAreaRow(CleanupArea area, bool selected) : INotifyPropertyChanged
{
	private bool _isSelected = selected;
	private bool _canSelect = true;
	private string _sizeText = "";

	public event PropertyChangedEventHandler? PropertyChanged;

	public CleanupArea Area { get; } = area;

	/// <summary>
	/// The key is built from the enum member's name, so renaming a member needs a matching text
	/// entry.
	/// </summary>
	public string Title => DalsarioTexts.Instance["Aufraeumen.Bereich." + Area];

	public string Description => DalsarioTexts.Instance["Aufraeumen.Bereich." + Area + ".Text"];

	/// <summary>
	/// Unlike the properties below, changing this raises no change notification.
	/// </summary>
	public long Bytes { get; set; }

	public bool IsSelected
	{
		get => _isSelected;
		set => Set(ref _isSelected, value);
	}

	public bool CanSelect
	{
		get => _canSelect;
		set => Set(ref _canSelect, value);
	}

	public string SizeText
	{
		get => _sizeText;
		set => Set(ref _sizeText, value);
	}

	private void Set<T>(
		ref T field,
		T value,
		[System.Runtime.CompilerServices.CallerMemberName] string? name = null)
	{
		if (EqualityComparer<T>.Default.Equals(field, value))
		{
			return;
		}

		field = value;
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	}
}
