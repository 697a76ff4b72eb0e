; Stand-in for the DORVARIX Studio setup engine, which can't be had here. InstallerEngine embeds it
; and runs it as "/S [/NS] /D=<folder>": it installs the Studio stand-in (studio.nsi), records the
; folder and version in the registry and, without /NS, makes a desktop shortcut.
; Build: makensis -DOUTDIR=<folder> setup.nsi, after studio.nsi, with <folder>/filler.bin written.
Unicode true
RequestExecutionLevel user
Name "DORVARIX Studio"
OutFile "${OUTDIR}/DORVARIX.Installer.Payload.exe"
InstallDir "$LOCALAPPDATA\Programs\DORVARIX Studio"

!include "FileFunc.nsh"
!include "LogicLib.nsh"

; A real setup carries the whole program; the stand-in only meets InstallerEngine's 512 KiB floor.
SetCompress off
ReserveFile "${OUTDIR}/filler.bin"
SetCompress auto

Section
  SetRegView 64
  SetOutPath "$INSTDIR"
  File "${OUTDIR}/dorvarix-studio.exe"
  WriteRegStr HKCU "Software\DORVARIX\DORVARIX Studio" "" "$INSTDIR"
  WriteRegStr HKCU "Software\Microsoft\Windows\CurrentVersion\Uninstall\DORVARIX Studio" "DisplayVersion" "0.1.3"
  ${GetParameters} $0
  ClearErrors
  ${GetOptions} $0 "/NS" $1
  ${If} ${Errors}
    CreateShortCut "$DESKTOP\DORVARIX Studio.lnk" "$INSTDIR\dorvarix-studio.exe"
  ${EndIf}
SectionEnd
