#!/bin/sh
# Stand-in for the compass plot program: hands its arguments to the plot stand-in (PlotCmd.cs).
exec mono "$(dirname "$0")/../../Common Files/WellSchematic/SchematicCmd.exe" compass "$@"
