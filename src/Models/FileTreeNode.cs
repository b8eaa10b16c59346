/*
 * Represents a node of a file/folder tree with child nodes in an ObservableCollection. Icon is
 * computed on each read: folders show an open or closed folder based on IsExpanded, and files are
 * picked by their lower-cased extension. The class raises no change events, so a bound Icon does
 * not refresh by itself when IsExpanded changes.
 */
using System.Collections.ObjectModel;
using System.IO;

namespace GalvoFen.Models;

public class FileTreeNode
{
    public string Name { get; set; } = "";
    public string FullPath { get; set; } = "";
    public bool IsFolder { get; set; }
    public bool IsExpanded { get; set; }
    public ObservableCollection<FileTreeNode> Children { get; set; } = new ObservableCollection<FileTreeNode>();
    
    public string Icon
    {
        get
        {
            if (IsFolder)
                return IsExpanded ? "📂" : "📁";
                
            return GetFileIcon();
        }
    }
    
    private string GetFileIcon()
    {
        // The extension is lower-cased, so "App.CS" matches ".cs"; a name with no extension gives
        // "" and falls to the default icon.
        var ext = Path.GetExtension(Name).ToLower();
        return ext switch
        {
            ".cs" => "📄",
            ".xaml" => "🎨",
            ".xml" => "📋",
            ".json" => "🔧",
            ".csproj" => "⚙\uFE0F",
            ".sln" => "🏗\uFE0F",
            ".txt" => "📝",
            ".md" => "📖",
            ".png" or ".jpg" or ".gif" => "🖼\uFE0F",
            _ => "📄"
        };
    }
}
