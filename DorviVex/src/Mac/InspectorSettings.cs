/*
 * Inspector preferences are read once from the settings folder and then cached, and Save writes
 * that same instance back as indented camel-case JSON.
 */
using System.IO;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using DorviVex.Core;
using DorviVex.Core.Files;

namespace DorviVex.Mac;

public sealed partial class ScenePanel : DockPanel
{
}

public sealed class InspectorSettings {
	static readonly JsonSerializerOptions Json = new() {
		WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		PropertyNameCaseInsensitive = true
	};

	public bool AimSetsZoom { get; set; }
	static InspectorSettings? current;

	static string PathOf => Path.Combine(AccueilSettings.Dir, "inspecteur.json");
	/// <summary>
	/// Only the first access reads the file, and later changes to this shared instance persist only
	/// when Save is called.
	/// </summary>
	public static InspectorSettings Current => current ??= Load();

	static InspectorSettings Load() {
		// A missing or unreadable file, or a JSON null, gives defaults, so AimSetsZoom starts
		// false.
		try { return JsonSerializer.Deserialize<InspectorSettings>(File.ReadAllText(PathOf), Json) ?? new(); }
		catch { return new(); }
	}

	public void Save() {
		try {
			// Creating the folder first lets the first save succeed.
			Directory.CreateDirectory(AccueilSettings.Dir);
			File.WriteAllText(PathOf, JsonSerializer.Serialize(this, Json));
		}
		catch (System.Exception exception) { AppLog.Warn("réglages", exception.Message); }
	}
}
