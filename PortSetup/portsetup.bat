#!/bin/sh
echo "portsetup.bat ran from $(dirname "$0")"
