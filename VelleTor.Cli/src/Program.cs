try
{
    // Make sure that special letters appear correctly even without UTF-8 terminal
    Console.OutputEncoding = System.Text.Encoding.UTF8;
    Console.InputEncoding = System.Text.Encoding.UTF8;
}
catch (IOException)
{
    // No console attached (e.g. running as a service) -> nothing to make up for.
}

// The exit code of RunAsync becomes the process exit code: 0 on success, 2 for parse errors,
// otherwise the code of the command.
return await VelleTor.Cli.CliApp.RunAsync(args, VelleTor.Cli.CliDependencies.CreateDefault()).ConfigureAwait(false);
