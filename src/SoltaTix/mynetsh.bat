@echo off
rem Adds an inbound firewall rule named after the task (%1) that allows the program %2.
netsh advfirewall firewall add rule name="%~1" dir=in action=allow program="%~2" enable=yes
