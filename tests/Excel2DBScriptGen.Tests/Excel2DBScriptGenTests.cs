/*
 * Starts the built Excel2DBScriptGen.dll as a separate dotnet process in a fresh temporary folder,
 * then checks its exit code, console text and the SQL files it writes. Run collects standard
 * output before waiting for the process to exit. Each test copies the tables.xlsx fixture from the
 * test output folder into its own directory, so tests share no files. The cases cover a bare file
 * name resolved against the working folder, a folder searched below itself, and refused arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// ビルドしたプログラムを利用者と同じく起動して確認するテスト
/// </summary>
public class Excel2DBScriptGenTests
{
    /// <summary>
    /// プログラムを実行し、終了コードと標準出力を返す
    /// </summary>
    /// <param name="pWorkDir">作業フォルダ</param>
    /// <param name="pArgs">引数</param>
    private static (int code, string output) Run(string pWorkDir, params string[] pArgs)
    {
        // Only standard output is redirected, so standard error is not captured here.
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = pWorkDir, RedirectStandardOutput = true };
        // The program's DLL must sit next to the test assembly. ArgumentList passes each argument
        // separately without shell quoting, so paths containing spaces stay whole.
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Excel2DBScriptGen.dll"));
        foreach (var arg in pArgs)
        {
            info.ArgumentList.Add(arg);
        }
        using (var process = Process.Start(info)!)
        {
            // Reading to the end before WaitForExit prevents a hang when the child fills the
            // output pipe.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }
    }

    /// <summary>
    /// 一時フォルダの作成
    /// </summary>
    private static string NewTempDir()
    {
        // Each call makes a new, uniquely named folder with the e2db prefix. Nothing here deletes
        // it afterwards.
        return Directory.CreateTempSubdirectory("e2db").FullName;
    }

    [Fact]
    public void WorkbookGivenByBareNameWritesOneScriptPerTableSheet()
    {
        var dir = NewTempDir();
        File.Copy(Path.Combine(AppContext.BaseDirectory, "tables.xlsx"), Path.Combine(dir, "tables.xlsx"));

        // The bare name has no folder part, so it resolves against the working folder that Run
        // sets.
        var (code, _) = Run(dir, "tables.xlsx");

        Assert.Equal(0, code);
        var create = Path.Combine(dir, "create");
        // File names are sorted with ordinal comparison, so the check does not depend on the order
        // the file system lists them in.
        Assert.Equal(new[] { "empty.sql", "logs.sql", "users.sql" },
            Directory.GetFiles(create).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
        // A sheet that yields no table still produces a file, but it is empty.
        Assert.Equal("", File.ReadAllText(Path.Combine(create, "empty.sql")));
        // The expected text fixes the exact format: tab-indented columns, \n line endings, a
        // doubled quote inside the DEFAULT value, and a primary key constraint listing both key
        // columns in order.
        Assert.Equal(
            "CREATE TABLE users(\n" +
            "\tuser_id VARCHAR(10) NOT NULL,\n" +
            "\tseq NUMBER(3) NOT NULL,\n" +
            "\tname VARCHAR(50) DEFAULT 'O''Neil' NOT NULL,\n" +
            "\tcreated DATE,\n" +
            "\tamount DECIMAL(10,2) DEFAULT '0',\n" +
            "\tCONSTRAINT users_pkey PRIMARY KEY (user_id,seq)\n" +
            ");\n\n-- コメント\n" +
            "COMMENT ON TABLE users IS 'ユーザー';\n" +
            "COMMENT ON COLUMN users.user_id IS 'ユーザーID';\n" +
            "COMMENT ON COLUMN users.seq IS '枝番';\n" +
            "COMMENT ON COLUMN users.name IS '氏名';\n" +
            "COMMENT ON COLUMN users.created IS '登録日';\n" +
            "COMMENT ON COLUMN users.amount IS '金額';\n\n",
            File.ReadAllText(Path.Combine(create, "users.sql")));
        Assert.Equal(
            "CREATE TABLE logs(\n" +
            "\tlog_id NUMERIC(10) NOT NULL,\n" +
            "\tmessage VARCHAR(200)\n" +
            ");\n\n-- コメント\n" +
            "COMMENT ON TABLE logs IS '操作ログ';\n" +
            "COMMENT ON COLUMN logs.log_id IS 'ログID';\n" +
            "COMMENT ON COLUMN logs.message IS 'メッセージ';\n\n",
            File.ReadAllText(Path.Combine(create, "logs.sql")));
    }

    [Fact]
    public void FolderConvertsWorkbooksBelowItAndSkipsLockAndOtherFiles()
    {
        var dir = NewTempDir();
        var sub = Directory.CreateDirectory(Path.Combine(dir, "sub")).FullName;
        File.Copy(Path.Combine(AppContext.BaseDirectory, "tables.xlsx"), Path.Combine(sub, "tables.xlsx"));
        // A name starting with ~$ mimics an Excel lock file. Like memo.txt, it must be skipped,
        // which is why exactly three scripts are expected.
        File.WriteAllText(Path.Combine(sub, "~$tables.xlsx"), "lock");
        File.WriteAllText(Path.Combine(dir, "memo.txt"), "memo");

        var (code, _) = Run(dir, dir);

        Assert.Equal(0, code);
        Assert.Equal(3, Directory.GetFiles(Path.Combine(sub, "create")).Length);
        // Output goes into a create folder beside each workbook, not into the folder given as the
        // argument.
        Assert.False(Directory.Exists(Path.Combine(dir, "create")));
    }

    [Fact]
    public void InvalidArgumentsAreRefused()
    {
        var dir = NewTempDir();
        var missing = Path.Combine(dir, "missing.xlsx");
        var broken = Path.Combine(dir, "broken.xlsx");
        File.WriteAllText(broken, "not a workbook");

        var none = Run(dir);
        // With no argument, the output is only this message. Every refusal in this test exits with
        // code 255.
        Assert.Equal((255, "対象が指定されていません"), (none.code, none.output.Trim()));

        var notFound = Run(dir, missing);
        Assert.Equal(255, notFound.code);
        Assert.Contains("ファイルまたはフォルダが存在していません[" + missing + "]", notFound.output);

        var notWorkbook = Run(dir, broken);
        Assert.Equal(255, notWorkbook.code);
        Assert.Contains("Excelファイルが開けませんが存在していません[" + broken + "]", notWorkbook.output);
        // None of the refused runs creates an output folder.
        Assert.False(Directory.Exists(Path.Combine(dir, "create")));
    }
}
