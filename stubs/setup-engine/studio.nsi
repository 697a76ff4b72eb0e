; Stand-in for DORVARIX Studio (dorvarix-studio.exe), which can't be had here. It carries the file
; version that InstallerEngine checks and, when started, says what it is.
; Build: makensis -DOUTDIR=<folder> studio.nsi
Unicode true
RequestExecutionLevel user
Name "DORVARIX Studio"
OutFile "${OUTDIR}/dorvarix-studio.exe"
SilentInstall silent

VIProductVersion "0.1.3.0"
VIAddVersionKey "ProductName" "DORVARIX Studio"
VIAddVersionKey "FileVersion" "0.1.3"

Section
  MessageBox MB_OK "DORVARIX Studio 0.1.3"
SectionEnd
