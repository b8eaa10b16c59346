/*
 * A timestamped output line; TimeStr shows Time in 24-hour HH:mm:ss form.
 */
using System;

namespace GalvoFen.Models;

public class OutputMessage
{
    public string Text { get; set; } = "";
    public MessageType Type { get; set; }
    public DateTime Time { get; set; } = DateTime.Now;
    
    public string TimeStr => Time.ToString("HH:mm:ss");
}
