// stands in for the WinRT support headers of the UWP test programs
