/*
 * Builds a dialog that shows this computer's code, offers buttons that open activation and
 * purchase web pages, and takes a pasted license key. The default button passes the key to the
 * license service: a valid result closes the dialog with a true result, and otherwise the
 * service's message or a save-failure note is shown.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using VaultPDF.Services;
namespace VaultPDF;
internal sealed class ActivationWindow:Window{
public ActivationWindow(OfflineLicenseService licenses){
Title="Activate VaultPDF";Width=540;SizeToContent=SizeToContent.Height;WindowStartupLocation=WindowStartupLocation.CenterOwner;
var panel=new StackPanel{Margin=new Thickness(24)};
Content=panel;
void Text(string text){panel.Children.Add(new TextBlock{Text=text,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,6,0,6)});}
// Shell execution hands the address to the default browser instead of trying to run it as a
// program.
void Link(string label,string path){var b=new Button{Content=label,Padding=new Thickness(8),Margin=new Thickness(0,5,0,0)};b.Click+=(_,_)=>Process.Start(new ProcessStartInfo("https://brightmill.example/vaultpdf/"+path){UseShellExecute=true});panel.Children.Add(b);}
Text("Use your Brightmill purchase code and the PC code below to get an offline license. You can open the activation page on another computer.");
// Read-only, so the code can be copied but not altered.
var code=new TextBox{Text=OfflineLicenseService.ComputerCode(),IsReadOnly=true};panel.Children.Add(code);Link("Get offline license","activate.php");Link("Buy VaultPDF","#pricing");Text("Paste the VPDF- license here.");
var key=new TextBox{Height=58,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};panel.Children.Add(key);
var status=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,5,0,5)};panel.Children.Add(status);
var activate=new Button{Content="Activate VaultPDF",IsDefault=true,Padding=new Thickness(8)};
// Setting DialogResult closes a modally shown window. Only file and access errors are caught here,
// so any other exception from ActivateKey leaves the handler.
activate.Click+=(_,_)=>{try{var result=licenses.ActivateKey(key.Text);if(result.IsValid){DialogResult=true;}else status.Text=result.StatusMessage;}catch(Exception ex)when(ex is System.IO.IOException or UnauthorizedAccessException){status.Text="Windows could not save the license. Check access to your profile folder.";}};
panel.Children.Add(activate);
}
}
