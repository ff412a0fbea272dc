; Stand-in for Microsoft's WebView2 bootstrapper, which no registry serves here. It installs
; nothing: it records a version as pv under the key that Setup's HasWebView reads, and exits 0.
; makensis -DOUT=<webview.exe> webview.nsi
Unicode true
Name "WebView2 stand-in"
OutFile "${OUT}"
RequestExecutionLevel user
SilentInstall silent

Section
  WriteRegStr HKCU "SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}" "pv" "1.0.0.0"
SectionEnd
