; engine.exe: installs the self-contained win-x64 publish of 002_ConstructControl for the current
; user. Setup embeds it as Setup.Engine and runs it with NSIS's own silent switch /S.
; makensis -DAPP=<publish folder> -DOUT=<engine.exe> engine.nsi
Unicode true
Name "CONSTRUCT CONTROL"
OutFile "${OUT}"
RequestExecutionLevel user
SetCompressor /SOLID lzma
; The user's data in $LOCALAPPDATA\ConstructControl is left alone.
InstallDir "$LOCALAPPDATA\Programs\ConstructControl"

Section
  SetOutPath "$INSTDIR"
  File /r "${APP}/*.*"
SectionEnd
