/*
 * Stand-in for a Minecraft (Paper) server jar (a game's server is not rebuilt): the jar the Paper
 * stand-in serves and the configured java server of the manager's main window run this. It prints
 * start-up lines ending in "Done", echoes each console command read from standard input, stops on
 * "stop" with a closing line, and keeps running when standard input is closed.
 */
import java.io.BufferedReader;
import java.io.InputStreamReader;

public class MinecraftServer {
    static void log(String text) {
        System.out.println("[" + java.time.LocalTime.now().withNano(0) + " INFO]: " + text);
    }

    public static void main(String[] args) throws Exception {
        log("Starting minecraft server (stand-in) with " + String.join(" ", args));
        log("Preparing level \"world\"");
        log("Done (0.1s)! For help, type \"help\"");
        BufferedReader console = new BufferedReader(new InputStreamReader(System.in));
        String line;
        while ((line = console.readLine()) != null) {
            line = line.trim();
            if (line.equals("stop")) {
                log("Stopping the server");
                log("Saving worlds and closing the server");
                System.exit(0);
            }
            if (!line.isEmpty()) log("Command: " + line);
        }
        while (true) Thread.sleep(60000);
    }
}
