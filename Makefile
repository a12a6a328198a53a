# Builds IconArrange and the two stand-ins (stubs/desktop, stubs/ETCLauncher); `make test` also runs every test.
build:
	dotnet build -c Release src/IconArrange.csproj
	dotnet build -c Release stubs/ETCLauncher/ETCLauncher.csproj
	$(MAKE) -C stubs/desktop
test: build
	bash tests/run
.PHONY: build test
