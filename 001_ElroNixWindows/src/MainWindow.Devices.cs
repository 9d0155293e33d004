/*
 * Reloads the output device list off the UI thread while keeping the user's current choice when
 * that device still exists.
 */
using System.Linq;
using System.Threading.Tasks;
using ElroNix.Audio.Windows;
namespace ElroNix.Windows;

public partial class MainWindow
{
    async Task RefreshDevicesAsync()
    {
        if(_refreshingDevices||_run is{IsCompleted:false}||_closing)return;
        _refreshingDevices=true;UpdateControls();
        try
        {
            string? selected=(DeviceBox.SelectedItem as OutputDevice)?.Id;
            var devices=await Task.Run(SystemLoopbackCapture.ListDevices);
            DeviceBox.ItemsSource=devices;
            // Reselects by Id; if there was no previous selection or that device is gone, the
            // first listed device is chosen.
            DeviceBox.SelectedItem=devices.FirstOrDefault(d=>d.Id==selected)??devices.First();
        }
        catch(AudioCaptureException ex) {AudioStats.Text=ex.Message; }
        finally{_refreshingDevices=false;UpdateControls();}
    }
}
