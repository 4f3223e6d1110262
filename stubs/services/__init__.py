# Stand-ins of the outside services, one module a host; see stubs/standin.py.
