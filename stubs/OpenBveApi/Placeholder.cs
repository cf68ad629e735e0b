// Stand-in for openBVE's OpenBveApi library: only the members the project calls, written from its callers.
