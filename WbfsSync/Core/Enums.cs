namespace WbfsSync.Core {
	/// <summary>
	/// Layout of the file browser; the value indexes Config.IconSizes and Config.ItemWidths.
	/// </summary>
	public enum BrowserMode { Tile = 0, Detail = 1, Small = 2, Medium = 3, Large = 4, Extra = 5 }

	/// <summary>
	/// Source of the game covers.
	/// </summary>
	public enum CoverMode { DiscCustom = 0 }
}
