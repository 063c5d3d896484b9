/*
 * Stand-in for the outside web servers the manager fetches from, on loopback (VeldeTo's stubs/).
 * "serve ROOT PORTFILE" serves the files under ROOT and writes the chosen port into PORTFILE:
 *   /paper/v3/projects/paper                     Paper's project document: a "versions" map
 *                                                grouped by minor version, newest first, built
 *                                                from the jars ROOT/paper/paper-VERSION.jar
 *   /paper/v3/projects/paper/versions/V/builds   the builds of V (one STABLE build), 404 if not held
 *   /paper/jars/paper-V.jar                      the jar itself
 *   /store/api/appdetails?appids=ID              Steam's store answer from ROOT/store/ID.json
 *   /covers/ID/header.jpg                        ROOT/covers/ID.jpg, 404 if not held
 *   /steamcmd/steamcmd.zip                       ROOT/steamcmd.zip
 * "covers FOLDER ID..." draws a plain picture for each ID into FOLDER/ID.jpg.
 */
import com.sun.net.httpserver.HttpExchange;
import com.sun.net.httpserver.HttpServer;
import java.awt.Color;
import java.awt.Font;
import java.awt.Graphics2D;
import java.awt.image.BufferedImage;
import java.io.File;
import java.io.OutputStream;
import java.net.InetAddress;
import java.net.InetSocketAddress;
import java.nio.charset.StandardCharsets;
import java.nio.file.Files;
import java.nio.file.Path;
import java.util.ArrayList;
import java.util.LinkedHashMap;
import java.util.List;
import java.util.Map;
import java.util.stream.Collectors;
import javax.imageio.ImageIO;

public class StandInWeb {
    static Path root;
    static int port;

    public static void main(String[] args) throws Exception {
        if (args[0].equals("covers")) {
            for (int i = 2; i < args.length; i++) drawCover(new File(args[1], args[i] + ".jpg"), args[i]);
            return;
        }
        root = Path.of(args[1]);
        HttpServer server = HttpServer.create(new InetSocketAddress(InetAddress.getLoopbackAddress(), 0), 0);
        port = server.getAddress().getPort();
        server.createContext("/", StandInWeb::serve);
        server.start();
        Files.writeString(Path.of(args[2]), Integer.toString(port));
    }

    static void drawCover(File file, String id) throws Exception {
        BufferedImage image = new BufferedImage(460, 215, BufferedImage.TYPE_INT_RGB);
        Graphics2D g = image.createGraphics();
        g.setColor(new Color(20, 40, 70)); g.fillRect(0, 0, 460, 215);
        g.setColor(new Color(0, 210, 255)); g.setFont(new Font(Font.SANS_SERIF, Font.BOLD, 40));
        g.drawString("App " + id, 40, 120);
        g.dispose();
        ImageIO.write(image, "jpg", file);
    }

    static void serve(HttpExchange exchange) throws java.io.IOException {
        String path = exchange.getRequestURI().getPath();
        String query = exchange.getRequestURI().getQuery();
        try {
            if (path.equals("/paper/v3/projects/paper")) send(exchange, 200, "application/json", project());
            else if (path.startsWith("/paper/v3/projects/paper/versions/") && path.endsWith("/builds")) {
                String version = path.substring("/paper/v3/projects/paper/versions/".length(), path.length() - "/builds".length());
                if (!jar(version).exists()) send(exchange, 404, "application/json", "{\"ok\":false,\"message\":\"Version not found\"}");
                else send(exchange, 200, "application/json", "[{\"id\":1,\"channel\":\"STABLE\",\"downloads\":{\"server:default\":{\"name\":\"paper-" + version
                        + ".jar\",\"url\":\"http://127.0.0.1:" + port + "/paper/jars/paper-" + version + ".jar\"}}}]");
            }
            else if (path.startsWith("/paper/jars/")) file(exchange, "application/java-archive", root.resolve("paper").resolve(path.substring(12)).toFile());
            else if (path.equals("/store/api/appdetails") && query != null && query.startsWith("appids=")) {
                String id = query.substring(7).replaceAll("[^0-9]", "");
                File data = root.resolve("store").resolve(id + ".json").toFile();
                send(exchange, 200, "application/json", data.isFile()
                        ? "{\"" + id + "\":{\"success\":true,\"data\":" + Files.readString(data.toPath()) + "}}"
                        : "{\"" + id + "\":{\"success\":false}}");
            }
            else if (path.startsWith("/covers/") && path.endsWith("/header.jpg"))
                file(exchange, "image/jpeg", root.resolve("covers").resolve(path.substring(8, path.length() - 11).replaceAll("[^0-9]", "") + ".jpg").toFile());
            else if (path.equals("/steamcmd/steamcmd.zip")) file(exchange, "application/zip", root.resolve("steamcmd.zip").toFile());
            else send(exchange, 404, "text/plain", "Not found");
        } catch (Exception ex) {
            send(exchange, 500, "text/plain", ex.toString());
        }
    }

    /** The versions held, newest first, grouped by their first two numbers ("1.21"). */
    static String project() {
        File[] jars = root.resolve("paper").toFile().listFiles((folder, name) -> name.startsWith("paper-") && name.endsWith(".jar"));
        List<String> versions = new ArrayList<>();
        for (File jar : jars) versions.add(jar.getName().substring(6, jar.getName().length() - 4));
        versions.sort((a, b) -> compare(b, a));
        Map<String, List<String>> groups = new LinkedHashMap<>();
        for (String version : versions) {
            String[] parts = version.split("\\.");
            groups.computeIfAbsent(parts[0] + "." + parts[1], key -> new ArrayList<>()).add(version);
        }
        return "{\"project\":{\"id\":\"paper\",\"name\":\"Paper\"},\"versions\":{" + groups.entrySet().stream()
                .map(e -> "\"" + e.getKey() + "\":[" + e.getValue().stream().map(v -> "\"" + v + "\"").collect(Collectors.joining(",")) + "]")
                .collect(Collectors.joining(",")) + "}}";
    }

    static int compare(String a, String b) {
        String[] x = a.split("\\."), y = b.split("\\.");
        for (int i = 0; i < Math.max(x.length, y.length); i++) {
            int left = i < x.length ? Integer.parseInt(x[i]) : -1, right = i < y.length ? Integer.parseInt(y[i]) : -1;
            if (left != right) return Integer.compare(left, right);
        }
        return 0;
    }

    static File jar(String version) { return root.resolve("paper").resolve("paper-" + version.replaceAll("[^0-9.]", "") + ".jar").toFile(); }

    static void file(HttpExchange exchange, String type, File file) throws java.io.IOException {
        if (!file.isFile()) { send(exchange, 404, "text/plain", "Not found"); return; }
        send(exchange, 200, type, Files.readAllBytes(file.toPath()));
    }

    static void send(HttpExchange exchange, int status, String type, String body) throws java.io.IOException {
        send(exchange, status, type + "; charset=utf-8", body.getBytes(StandardCharsets.UTF_8));
    }

    static void send(HttpExchange exchange, int status, String type, byte[] body) throws java.io.IOException {
        exchange.getResponseHeaders().set("Content-Type", type);
        exchange.sendResponseHeaders(status, body.length);
        try (OutputStream output = exchange.getResponseBody()) { output.write(body); }
    }
}
