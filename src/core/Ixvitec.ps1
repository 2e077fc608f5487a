# Ixvitec Create's main window.
param([switch]$StartHidden)

Add-Type -AssemblyName System.Windows.Forms
$form = New-Object System.Windows.Forms.Form
$form.Text = 'Ixvitec Create'
if ($StartHidden) { $form.WindowState = 'Minimized' }
[System.Windows.Forms.Application]::Run($form)
