#!/bin/sh
# Stand-in for ReShade's setup (ReShade_Setup.exe, an outside Windows program), built by
# ReShadeStub.csproj for the tests. It acts on the options the program passes
# (--headless --api <api> [--state uninstall] "<exe>") in the exe's folder like the real setup,
# and carries ReShade32.dll/ReShade64.dll in a ZIP appended at byte 2048.
api= state= exe=
while [ $# -gt 0 ]; do
  case $1 in
    --api) api=$2; shift ;;
    --state) state=$2; shift ;;
    --top|--left) shift ;;
    --*) ;;
    *) [ -f "$1" ] && exe=$1 ;;
  esac
  shift
done
[ -n "$exe" ] || { echo "No target application was provided." >&2; exit 1; }
dir=$(dirname "$exe")
case $api in
  d3d9|d3d10|d3d11|d3d12|dxgi) module=$api.dll ;;
  opengl) module=opengl32.dll ;;
  vulkan) module= ;;
  *) echo "Unknown API: $api" >&2; exit 1 ;;
esac
if [ "$state" = uninstall ]; then
  for m in d3d9 d3d10 d3d11 d3d12 dxgi opengl32; do
    if grep -qs ReShade "$dir/$m.dll"; then rm -f "$dir/$m.dll"; fi
  done
  rm -rf "$dir/ReShade.ini" "$dir/ReShade.log" "$dir/reshade-shaders"
  echo "Uninstalled ReShade from $exe"
  exit 0
fi
if [ -n "$module" ]; then
  if [ -e "$dir/$module" ]; then
    echo "Existing ReShade installation found. Please uninstall it first." >&2; exit 1
  fi
  zip=$(mktemp) && tail -c +2049 "$0" > "$zip" && unzip -p "$zip" ReShade64.dll > "$dir/$module"
  rc=$?; rm -f "$zip"
  [ $rc -eq 0 ] || { rm -f "$dir/$module"; exit 1; }
fi
[ -f "$dir/ReShade.ini" ] || printf '%s\r\n' '[GENERAL]' 'EffectSearchPaths=.\reshade-shaders\Shaders\**' \
  'TextureSearchPaths=.\reshade-shaders\Textures\**' '' '[INPUT]' 'KeyOverlay=36,0,0,0' 'GamepadNavigation=1' > "$dir/ReShade.ini"
echo "Installed ReShade (${module:-Vulkan layer}) for $exe" > "$dir/ReShade.log"
exit 0
